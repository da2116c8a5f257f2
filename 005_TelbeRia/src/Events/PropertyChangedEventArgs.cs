using NAudio.CoreAudioApi;

namespace TelbeRia.Events;

public class PropertyChangedEventArgs(string deviceId, PropertyKey propertyKey) : EventArgs
{
    public string DeviceId { get; } = deviceId;
    public PropertyKey PropertyKey { get; } = propertyKey;
}
