namespace TelbeRia.Events;

public class DeviceActivityEventArgs(DeviceActivityEventArgs.Type eventType) : EventArgs
{
    public enum Type
    {
        PeakLevelChanged,
        RogueAudioChanged,
        SessionLevelsChanged,
        VolumeChanged
    }

    public Type EventType { get; } = eventType;
}
