/*
 * Wraps NAudio's MMDevice and MMDeviceEnumerator behind the program's own interfaces. CLMMDevice
 * forwards reads to the underlying device through SafeMMDevice, which throws
 * ObjectDisposedException once Dispose has run. It caches the endpoint-volume wrapper, the session
 * manager wrapper, the form factor, the interface key and the Brinovel device data after first
 * use. GetBrinovelDeviceData picks a model from the friendly name, or else from vendor and product
 * IDs read out of the interface key. If the key gives no vendor ID, it uses the device that
 * GetDownstreamDevice finds through the topology. CLMMDeviceEnumerator builds a new CLMMDevice for
 * every device it returns, so separate lookups of the same endpoint do not share these caches.
 */
using System.Runtime.InteropServices;
using ElraBex.Helper;
using ElraBex.Models;
using TelbeRia.Helper;
using TelbeRia.Interfaces;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace TelbeRia.Models;

public class CLMMDevice(MMDevice mmDevice) : ICLMMDevice, IGetAudioClient, IDisposable
{
    /// <summary>
    /// Created on first read and then reused, so every caller shares one wrapper and its event
    /// subscriptions.
    /// </summary>
    public ICLAudioEndpointVolume AudioEndpointVolume => _endpointVolume ?? (_endpointVolume = new CLAudioEndpointVolume(SafeMMDevice.AudioEndpointVolume));

    /// <summary>
    /// Also cached, but RefreshAudioSessionManager replaces the cached instance, so callers should
    /// not keep the returned object across a refresh.
    /// </summary>
    public ICLAudioSessionManager AudioSessionManager => _audioSessionManager ?? (_audioSessionManager = new CLAudioSessionManager(SafeMMDevice.AudioSessionManager));

    public double MasterPeakLevel => SafeMMDevice.AudioMeterInformation.MasterPeakValue;

    public DeviceTopology DeviceTopology => SafeMMDevice.DeviceTopology;

    private PropertyStore Properties => SafeMMDevice.Properties;

    public string FriendlyName => SafeMMDevice.FriendlyName;

    public string DeviceFriendlyName => SafeMMDevice.DeviceFriendlyName;

    public event EventHandler<EventArgs>? AudioSessionManagerRefreshed; 

    public string ID => SafeMMDevice.ID;

    public DataFlow DataFlow => SafeMMDevice.DataFlow;

    public DeviceState State => SafeMMDevice.State;

    private readonly MMDevice _mmDevice = mmDevice;
    private ICLAudioEndpointVolume? _endpointVolume;
    private CLAudioSessionManager? _audioSessionManager;
    /// <summary>
    /// Set by the first GetBrinovelDeviceData call and returned unchanged by every later call.
    /// </summary>
    private BrinovelDeviceData? _brinovelDeviceData;
    private bool _isDisposed;

    private MMDevice SafeMMDevice
    {
        get
        {
            // Each forwarding member goes through this getter, so any use after Dispose stops here
            // with ObjectDisposedException instead of reaching the underlying device.
            ObjectDisposedException.ThrowIf(_isDisposed, nameof(_mmDevice));
            return _mmDevice;
        }
    }

    /// <summary>
    /// The cached manager is disposed and replaced, so holders of the old instance should re-read
    /// AudioSessionManager when AudioSessionManagerRefreshed fires.
    /// </summary>
    public void RefreshAudioSessionManager()
    {
        // Sessions are refreshed on the NAudio manager before the new wrapper is built over it, so
        // the wrapper sees the current session list; the event fires last, when
        // AudioSessionManager already returns the new instance.
        SafeMMDevice.AudioSessionManager.RefreshSessions();
        _audioSessionManager?.Dispose();
        _audioSessionManager = new CLAudioSessionManager(SafeMMDevice.AudioSessionManager);
        AudioSessionManagerRefreshed?.Invoke(this, EventArgs.Empty);
    }

    private EndpointFormFactor? _formFactor;
    /// <summary>
    /// The property store value is unboxed as uint before the enum cast, and the result is stored
    /// so the store is read only on first access.
    /// </summary>
    public EndpointFormFactor FormFactor => _formFactor ?? (EndpointFormFactor)(_formFactor = (EndpointFormFactor)(uint)Properties[PropertyKeys.PKEY_AudioEndpoint_FormFactor].Value);

    private string? _interfaceKey;
    /// <summary>
    /// A null value is indistinguishable from 'not read yet', so a device without an interface key
    /// rereads the property store on every access.
    /// </summary>
    public string? InterfaceKey => _interfaceKey ?? (_interfaceKey = (string?)Properties[PropertyKeys.PKEY_Device_InterfaceKey].Value);

    public ICLAudioClient GetAudioClient()
    {
        // Each call wraps the device's AudioClient in a new CLAudioClient; nothing is cached here.
        return new CLAudioClient(SafeMMDevice.AudioClient);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
            return;

        // The session manager wrapper is disposed before the flag is set, after which SafeMMDevice
        // rejects further calls.
        _audioSessionManager?.Dispose();
        
        _isDisposed = true;
    }

    public BrinovelDeviceData GetBrinovelDeviceData(ICLMMDeviceEnumerator enumerator, string friendlyName)
    {
        // The first result is kept whatever friendlyName later calls pass, so the name only
        // matters on the first call.
        if (_brinovelDeviceData is not null)
            return _brinovelDeviceData;

        var pretendBrinovelModel = BrinovelDeviceHelper.GetPretendBrinovelModel(friendlyName);
        // A model matched from the friendly name wins over any VID/PID lookup, and this is the
        // only path that passes true as the third argument.
        if (pretendBrinovelModel is { } model)
        {
            _brinovelDeviceData = new BrinovelDeviceData(model, InterfaceKey, true);
            return _brinovelDeviceData;
        }

        var (vid, pid) = BrinovelDeviceHelper.GetVidPidFromInterfaceKey(InterfaceKey);
        var brinovelDeviceId = InterfaceKey;
        // When the interface key yields no vendor ID, the device one connector away in the
        // topology is used instead, and its ID replaces InterfaceKey as the stored device id; if
        // no such device is found, a null ID is what gets parsed and stored.
        if (vid is null)
        {
            // With no upstream device the first connector's partner is accepted, since comparing
            // an ID against null never matches.
            ICLMMDevice? upstreamDevice = null;
            var downStreamDevice = GetDownstreamDevice(enumerator, this, ref upstreamDevice);
            (vid, pid) = BrinovelDeviceHelper.GetVidPidFromInterfaceKey(downStreamDevice?.ID);
            brinovelDeviceId = downStreamDevice?.ID;
        }
        
        LogHelper.Logger.LogInformation("Checking vid {vid} and pid {pid}", vid, pid);
        _brinovelDeviceData =  new BrinovelDeviceData(BrinovelDeviceHelper.GetModelFromVidPid(vid, pid), brinovelDeviceId, false);
        return _brinovelDeviceData;
    }

    /// <summary>
    /// Walks the device's connectors in order and returns the device on the far side of the first
    /// one whose partner is not upstreamDevice, recording device as the new upstream so a further
    /// step does not walk back; with no connectors it returns null.
    /// </summary>
    public static ICLMMDevice? GetDownstreamDevice(ICLMMDeviceEnumerator enumerator, ICLMMDevice device, ref ICLMMDevice? upstreamDevice)
    {
        var topology = device.DeviceTopology;
        LogHelper.Logger.LogInformation("Interrogating {Device} with {Num} connectors", device.ID, topology.ConnectorCount);
        for (uint i = 0; i < topology.ConnectorCount; i++)
        {
            try
            {
                var connector = topology.GetConnector(i);
                var id = connector.ConnectedToDeviceId;
                // Skips the connector that leads back to the device the walk came from, compared
                // case-insensitively.
                if (id.Equals(upstreamDevice?.ID, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                LogHelper.Logger.LogInformation("Found downstream device {Device}", id);
                upstreamDevice = device;
                return enumerator.GetDevice(id);
            }
            catch (Exception e)
            {
                // Any exception ends the search with null instead of trying the remaining
                // connectors.
                LogHelper.Logger.LogDebug("Exception during downstream traversal: {Exception}", e.ToString());
                return null;
            }

        }

        return null;
    }

    public IWavePlayer CreateWavePlayer()
    {
         // Shared mode with event-driven callbacks and 200 ms latency, built from SafeMMDevice so
         // the disposal check applies here too.
         return new WasapiOut(SafeMMDevice, AudioClientShareMode.Shared, true, 200);
    }
}

public class CLMMDeviceEnumerator : ICLMMDeviceEnumerator, IDisposable
{
    public CLMMDeviceEnumerator()
    {
        _mmDeviceEnumerator = new MMDeviceEnumerator();
    }
    
    public IEnumerable<ICLMMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
    {
        // Select is lazy: wrappers are created as the sequence is enumerated, and enumerating it
        // twice creates a second set of wrappers.
        return _mmDeviceEnumerator!.EnumerateAudioEndPoints(dataFlow, dwStateMask).Select(device => new CLMMDevice(device));
    }

    public ICLMMDevice? GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        try
        {
            return new CLMMDevice(_mmDeviceEnumerator!.GetDefaultAudioEndpoint(dataFlow, role));
        }
        catch (COMException)
        {
            // A COM failure during the lookup is reported as null rather than an exception.
            return null;
        }
    }

    public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        return _mmDeviceEnumerator!.HasDefaultAudioEndpoint(dataFlow, role);
    }

    public ICLMMDevice GetDevice(string id)
    {
        return new CLMMDevice(_mmDeviceEnumerator!.GetDevice(id));
    }

    public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        // After Dispose the enumerator field is null, so these two methods return -1 instead of
        // calling into NAudio.
        return _mmDeviceEnumerator?.RegisterEndpointNotificationCallback(client) ?? -1;
    }

    public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        return _mmDeviceEnumerator?.UnregisterEndpointNotificationCallback(client) ?? -1;
    }

    private bool isDisposed;
    private MMDeviceEnumerator? _mmDeviceEnumerator;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeated Dispose calls dispose the NAudio enumerator only once; nulling the field is
        // what makes the notification methods return -1.
        if (isDisposed)
            return;

        _mmDeviceEnumerator?.Dispose();
        _mmDeviceEnumerator = null;
        isDisposed = true;
    }
}
