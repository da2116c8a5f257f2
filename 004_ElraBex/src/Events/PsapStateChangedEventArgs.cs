using ElraBex.Models;

namespace ElraBex.Events;

/// <summary>
/// What changed, the profile it concerns (null when the active profile was cleared) and, for a
/// rename or an active profile change, the previous profile name.
/// </summary>
public class PsapStateChangedEventArgs(PsapStateChangedEventArgs.Type changeType, EqProfile? profile,
    string? previousProfileName = null) : EventArgs
{
    public enum Type
    {
        ActiveProfileChanged,
        ProfileAdded,
        ProfileDeleted,
        ProfileRenamed,
        ProfileBandsUpdated,
        ProfileUseCaseIndicesUpdated
    }

    public Type ChangeType { get; } = changeType;

    public EqProfile? Profile { get; } = profile;

    public string? PreviousProfileName { get; } = previousProfileName;
}
