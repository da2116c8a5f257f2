using NAudio.CoreAudioApi;

namespace TelbeRia.Events;

public class DefaultDeviceEventArgs(string deviceId, DataFlow flow, Role role) : EventArgs
{
    public string DeviceId { get; } = deviceId;
    public DataFlow Flow { get; } = flow;
    public Role Role { get; } = role;
}
