/*
 * Wraps one audio endpoint. At construction it copies the endpoint's id, flow, state and form
 * factor, derives three name variants, and subscribes to property changes. A DeviceAudioSessions
 * tracker is created on first access. When this device's format property changes, an existing
 * tracker is told to refresh its session manager. The object must be constructed off the UI
 * thread, and UI-thread readers of MMDevice get a separate device object fetched by id. Dispose
 * detaches the handler and disposes the tracker and both device objects.
 */
using TelbeRia.Events;
using TelbeRia.Helper;
using Microsoft.Extensions.Logging;
using TelbeRia.Interfaces;
using ElraBex.Helper;
using NAudio.CoreAudioApi;
using ElraBex.Models;
using PropertyChangedEventArgs = TelbeRia.Events.PropertyChangedEventArgs;

namespace TelbeRia.Models;

public abstract class DeviceBase : IDevice, IGetAudioClient, IDisposable
{
    public string FriendlyName { get; private set; }
    public string SettableName { get; private set; }
    public string InterfaceName { get; private set; }
    public string Id { get; }
    public DataFlow Flow { get; }
    public DeviceState State { get; }
    public EndpointFormFactor FormFactor { get; }
    /// <summary>
    /// Built through Task.Run and blocking on Result, so the tracker is constructed on a pool
    /// thread even when first read from the UI thread.
    /// </summary>
    public DeviceAudioSessions DeviceAudioSessions => _deviceAudioSessions ??=
        Task.Run(() => new DeviceAudioSessions(_mmDevice, _executor)).Result;

    private DeviceAudioSessions? _deviceAudioSessions;
    private readonly ICLMMDeviceEnumerator _enumerator;
    private const string UNKNOWN_NAME_STRING = "N/A";
    private AudioDeviceNotificationClient NotificationClient { get; }
    private readonly ICLMMDevice _mmDevice;
    private ICLMMDevice? _uiThreadDevice;
    /// <summary>
    /// On the UI thread, a second device object is fetched from the enumerator by id on first use
    /// and cached; other threads get the original device.
    /// </summary>
    public ICLMMDevice MMDevice => RuntimeHelper.IsUiThread() 
        ? _uiThreadDevice ??= _enumerator.GetDevice(Id) 
        : _mmDevice;
    private bool _disposed;
    private readonly SingleThreadExecutor? _executor;

    protected DeviceBase(ICLMMDevice device, AudioDeviceNotificationClient notificationClient, ICLMMDeviceEnumerator enumerator, SingleThreadExecutor? executor = null)
    {
        LogHelper.Logger.LogInformation("DeviceBase Entering");
        // Throws at once when called on the UI thread, before any field is set.
        if (RuntimeHelper.IsUiThread())
        {
            throw new InvalidOperationException("Construct device on background thread only!");
        }

        _mmDevice = device;
        _executor = executor;
        _enumerator = enumerator;
        NotificationClient = notificationClient;
        SetDeviceNameVariants();
        Id = device.ID;
        Flow = device.DataFlow;
        State = device.State;
        FormFactor = device.FormFactor;

        notificationClient.OnEndpointPropertyChanged += OnEndpointPropertyChanged;
        // Needs FriendlyName, so it must run after SetDeviceNameVariants.
        this.BrinovelDeviceData = _mmDevice.GetBrinovelDeviceData(enumerator, FriendlyName);
        LogHelper.Logger.LogInformation("DeviceBase Exiting");
    }


    /// <summary>
    /// If both names are blank, all three become "N/A". If one is blank, both take the other's
    /// value. Otherwise SettableName is FriendlyName with InterfaceName removed, then "()" removed,
    /// then trimmed. For example, "Speakers (USB Audio)" with "USB Audio" gives "Speakers ()", then
    /// "Speakers ", then "Speakers".
    /// </summary>
    public void SetDeviceNameVariants()
    {
        FriendlyName = _mmDevice.FriendlyName;
        InterfaceName = _mmDevice.DeviceFriendlyName;
        bool nameBlank = string.IsNullOrEmpty(FriendlyName.Trim()); //friendly name usually "Speakers"
        bool descBlank = string.IsNullOrEmpty(InterfaceName.Trim()); //interface name usually "attached to X audio card"
        if (nameBlank && descBlank)
        {
            FriendlyName = UNKNOWN_NAME_STRING;
            InterfaceName = UNKNOWN_NAME_STRING;
            SettableName = UNKNOWN_NAME_STRING;
            return;
        }

        if (nameBlank)
        {
            FriendlyName = InterfaceName;
            SettableName = InterfaceName;
            return;
        }

        if (descBlank)
        {
            InterfaceName = FriendlyName;
            SettableName = FriendlyName;
            return;
        }

        SettableName = FriendlyName.Replace(InterfaceName, "").Replace("()", "").Trim();
    }

    public BrinovelDeviceData BrinovelDeviceData { get; }

    public ICLAudioClient GetAudioClient()
    {
        return _mmDevice.GetAudioClient();
    }

    public event EventHandler<EventArgs>? AudioSessionManagerRefreshed
    {
        add => _mmDevice.AudioSessionManagerRefreshed += value;
        remove => _mmDevice.AudioSessionManagerRefreshed -= value;
    }

    private void OnEndpointPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores changes for other devices and for any property other than the device format.
        if (!e.DeviceId.Equals(Id) || !e.PropertyKey.Equals(PropertyKeys.PKEY_AudioEngine_DeviceFormat))
        {
            return;
        }

        // Does nothing if the tracker has not been created yet.
        _deviceAudioSessions?.RefreshAudioSessionManager();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Runs only once, and never on the finalizer path.
        if (_disposed ||
            !disposing)
        { return; }

        NotificationClient.OnEndpointPropertyChanged -= OnEndpointPropertyChanged;
        _deviceAudioSessions?.Dispose();
        _mmDevice.Dispose();
        _uiThreadDevice?.Dispose();

        _disposed = true;
    }

    ~DeviceBase()
    {
        Dispose(false);
    }
}
