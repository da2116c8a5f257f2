namespace ElraBex.Interfaces;

/// <summary>
/// One open key of an IDataStore. Value names and data follow the registry's rules.
/// </summary>
public interface IDataStoreEntry : IDisposable
{
    object GetValue(string valueName, object? defaultValue = null);

    void SetValue(string valueName, object valueData);

    void DeleteValue(string valueName, bool throwOnMissingValue = true);

    void DeleteKey(bool recursive = false);

    string[] GetValueNames();

    IDataStoreWatcher CreateWatcher(string valueName);
}
