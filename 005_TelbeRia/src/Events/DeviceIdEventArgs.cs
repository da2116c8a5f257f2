namespace TelbeRia.Events;

public class DeviceIdEventArgs(string deviceId) : EventArgs
{
    public string DeviceId { get; } = deviceId;
}
