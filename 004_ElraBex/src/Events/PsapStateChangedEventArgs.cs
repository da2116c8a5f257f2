using ElraBex.Models;

namespace ElraBex.Events;

/// <summary>
/// What changed and the profile it concerns (null when the active profile was cleared). The previous
/// profile name that a rename or an active profile change passes is not kept: nothing reads it.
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
}
