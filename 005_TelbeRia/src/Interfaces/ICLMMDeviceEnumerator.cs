using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace TelbeRia.Interfaces;

public interface ICLMMDeviceEnumerator
{
    IEnumerable<ICLMMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask);
    /// <summary>
    /// Declared nullable, unlike GetDevice. HasDefaultAudioEndpoint checks without fetching.
    /// </summary>
    ICLMMDevice? GetDefaultAudioEndpoint(DataFlow dataFlow, Role role);
    bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role);
    ICLMMDevice GetDevice(string id);
    int RegisterEndpointNotificationCallback(IMMNotificationClient client);
    int UnregisterEndpointNotificationCallback(IMMNotificationClient client);
}
