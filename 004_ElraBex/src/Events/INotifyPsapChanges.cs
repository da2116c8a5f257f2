namespace ElraBex.Events;

/// <summary>
/// Receives every change EqProfileManager makes to its profiles.
/// </summary>
public interface INotifyPsapChanges
{
    void Notify(PsapStateChangedEventArgs args);
}
