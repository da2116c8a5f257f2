namespace ElraBex.Interfaces;

/// <summary>
/// Raises ValueChanged when the watched value of a data store entry changes.
/// </summary>
public interface IDataStoreWatcher : IDisposable
{
    event EventHandler<EventArgs>? ValueChanged;
}
