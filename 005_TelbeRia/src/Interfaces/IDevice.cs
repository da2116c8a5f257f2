using ElraBex.Models;
using NAudio.CoreAudioApi;
using TelbeRia.Models;

namespace TelbeRia.Interfaces;

public interface IDevice : IDisposable
{
    string Id { get; }
    DataFlow Flow { get; }
    DeviceState State { get; }
    string FriendlyName { get; }
    EndpointFormFactor FormFactor { get; }
    BrinovelDeviceData BrinovelDeviceData { get; }
    DeviceAudioSessions DeviceAudioSessions { get; }
}
