using NAudio.CoreAudioApi;

namespace TelbeRia.Interfaces;

public interface ICLAudioEndpointVolume
{
    event AudioEndpointVolumeNotificationDelegate? OnVolumeNotification;

    /// <summary>
    /// In decibels.
    /// </summary>
    float MasterVolumeLevel { get; }
}
