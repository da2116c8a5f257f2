using NAudio.CoreAudioApi;
using TelbeRia.Interfaces;

namespace TelbeRia.Models;

public class CLAudioEndpointVolume(AudioEndpointVolume endpointVolume) : ICLAudioEndpointVolume
{
    /// <summary>
    /// Handlers are attached to the wrapped NAudio object itself, and this wrapper holds none.
    /// </summary>
    public event AudioEndpointVolumeNotificationDelegate? OnVolumeNotification
    {
        add => endpointVolume.OnVolumeNotification += value;
        remove => endpointVolume.OnVolumeNotification -= value;
    }

    public float MasterVolumeLevel => endpointVolume.MasterVolumeLevel;
}
