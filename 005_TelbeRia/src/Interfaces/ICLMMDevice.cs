using ElraBex.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using TelbeRia.Models;

namespace TelbeRia.Interfaces;

/// <summary>
/// What CLMMDevice exposes of one Core Audio endpoint.
/// </summary>
public interface ICLMMDevice : IGetAudioClient, IDisposable
{
    ICLAudioEndpointVolume AudioEndpointVolume { get; }
    ICLAudioSessionManager AudioSessionManager { get; }
    double MasterPeakLevel { get; }
    DeviceTopology DeviceTopology { get; }
    string FriendlyName { get; }
    string DeviceFriendlyName { get; }
    string ID { get; }
    DataFlow DataFlow { get; }
    DeviceState State { get; }
    EndpointFormFactor FormFactor { get; }
    string? InterfaceKey { get; }
    event EventHandler<EventArgs>? AudioSessionManagerRefreshed;
    void RefreshAudioSessionManager();
    BrinovelDeviceData GetBrinovelDeviceData(ICLMMDeviceEnumerator enumerator, string friendlyName);
    IWavePlayer CreateWavePlayer();
}
