using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElraBex.Helper;
using TelbeRia.Helper;
using ElteRen.Helper;
using ElteRen.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NAudio.CoreAudioApi;

namespace ElteRen.Models;

/// <remarks>
/// Synchronous methods are fast. Asynchronous methods request data may take a moment to fill
/// </remarks>
public abstract partial class VoipDetectionModelBase : TimerProviderBase, IProvideVoipDetection
{
    /// <summary>
    /// Completes once every device model has been built, the first app list computed and the timer
    /// started; GetVoipAppModels and Dispose wait on it.
    /// </summary>
    public Task InitializedTask { get; }

    protected abstract IProvideVoipDeviceDetection NewVoipDetectionDeviceModel(TelvevexDevice device);
    /// <summary>
    /// Ticks per second passed to the timer base: 0.2 checks the device models every 5 seconds.
    /// </summary>
    private const double FRAME_RATE = 0.2;
    private readonly DeviceManager<TelvevexDevice> _deviceManager;

    // dummy variable for locking synchronization
    private readonly object _modelListLock = new();
    /// <summary>
    /// Guarded by _modelListLock, since the timer, the debounced executor and device events all
    /// read or change it from different threads.
    /// </summary>
    private readonly List<IProvideVoipDeviceDetection> _voipDetectionDeviceModels = [];
    /// <summary>
    /// Rebuilt from scratch by UpdateCurrentVoipAppModels; keyed by exe name so one app heard on
    /// several devices gets a single model.
    /// </summary>
    private readonly Dictionary<string, VoipAppModel> _voipAppModels = new();
    /// <summary>
    /// Keyed by the name from VoipAppsHelper.AppNameToExe, so adding the same app twice replaces
    /// the earlier model.
    /// </summary>
    private readonly Dictionary<string, VoipAppModel> _overriddenVoipAppModels = new();
    private readonly SingleThreadExecutor _executor = new();
    private readonly Task _sessionSwitchSubscribed;
    private bool _voipAppsOverridden;

    /// <summary>
    /// The timer is not started here; it starts only after the init task has built every device
    /// model.
    /// </summary>
    protected VoipDetectionModelBase(DeviceManager<TelvevexDevice> deviceManager) : base(FRAME_RATE, false)
    {
        // Do the creation task async
        InitializedTask = Task.Run(() =>
        {
            // The list is filled under the lock, as a device added meanwhile is added to it from
            // the device event.
            foreach (var device in deviceManager.GetAllDevices())
            {
                var detectionModel = NewVoipDetectionDeviceModel(device);
                // Any change in a device's exe-to-PID map goes through the same debounced refresh
                // as timer-found changes.
                device.DeviceAudioSessions.ExePidMapUpdated += ModelOnVoipAppsChanged;

                lock (_modelListLock) _voipDetectionDeviceModels.Add(detectionModel);
            }

            UpdateCurrentVoipAppModels();

            // Start after init and update, or else we could get some immediate updates
            StartTimer();
        });

        // Device add/remove events may arrive before the init task has finished; OnDeviceAdded
        // takes the lock before adding.
        _deviceManager = deviceManager;
        _deviceManager.DeviceChanged += OnDeviceChanged;
        // Subscribed off the calling thread; SystemEvents delivers these events only where it can
        // run its own message window.
        _sessionSwitchSubscribed = Task.Run(() =>
        {
            SystemEvents.SessionSwitch += OnSessionSwitch;
        });
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Disable polling while device is locked
        // https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-wtsregistersessionnotification
        // https://learn.microsoft.com/en-us/windows/win32/termserv/wm-wtssession-change

        switch (e.Reason)
        {
            // The timer restarts only on these two reasons; other switch reasons leave polling as
            // it is.
            case SessionSwitchReason.ConsoleConnect:
            case SessionSwitchReason.SessionUnlock:
                StartTimer();
                LogHelper.Logger.LogInformation("Enabling voip timer because session: {Reason}", e.Reason);
                break;

            case SessionSwitchReason.ConsoleDisconnect:
            case SessionSwitchReason.SessionLock:
                StopTimer();
                LogHelper.Logger.LogInformation("Disabling voip timer because session: {Reason}", e.Reason);
                break;

            default:
                LogHelper.Logger.LogDebug("Ignoring Session switch {Reason}", e.Reason);
                break;
        }
    }

    /// <summary>
    /// Reads the detected list, never the overridden list, whatever VoipAppsOverridden is set to.
    /// </summary>
    public string VoipAppsMessage
    {
        get
        {
            lock (_modelListLock)
            {
                // Show the not-ready message right away, but don't log it. It's not important
                if (_voipAppModels.Count == 0) return "No processes detected";

                // Joined with newline plus tab, so each app appears on its own indented line under
                // the header.
                List<string> lines = ["Processes detected:"];
                lines.AddRange(_voipAppModels.Values.Select(model => model.ToString()));
                return string.Join(Environment.NewLine + "\t", lines);
            }
        }
    }

    public event EventHandler<EventArgs>? VoipAppsChanged;

    private void OnDeviceAdded(TelvevexDevice device)
    {
        var detectionModel = NewVoipDetectionDeviceModel(device);
        device.DeviceAudioSessions.ExePidMapUpdated += ModelOnVoipAppsChanged;

        lock (_modelListLock)
        {
            // Added under the lock because the timer may be iterating the list at the same moment.
            _voipDetectionDeviceModels.Add(detectionModel);

            // The overridden models too, as readers enumerate them under the lock.
            AddDeviceToOverriddenAppModels(device);
        }

        ModelOnVoipAppsChanged(this, EventArgs.Empty);
    }

    private void OnDeviceRemoved(TelvevexDevice device)
    {
        device.DeviceAudioSessions.ExePidMapUpdated -= ModelOnVoipAppsChanged;
        lock (_modelListLock)
        {
            // Matches by device Id; a device removed before its model was created is logged and
            // otherwise ignored.
            var detectionModel =
                _voipDetectionDeviceModels.FirstOrDefault(m => m.DeviceId.Equals(device.Id));

            if (detectionModel is null)
            {
                LogHelper.Logger.LogInformation(
                    "Detected device remove event but no model was created for it");
                return;
            }

            // No more leak
            _voipDetectionDeviceModels.Remove(detectionModel);
            RemoveDeviceFromOverriddenAppModels(device);
        }

        ModelOnVoipAppsChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// Many triggers close together (timer, device events, PID map updates) collapse into one
    /// rebuild run 200 ms after the last one.
    /// </summary>
    protected void ModelOnVoipAppsChanged(object? sender, EventArgs e)
    {
        // Use QueueNamedDebounce to ensure only the latest event is processed after short delay
        _executor.QueueNamedDebounce(
            _ =>
            {
                UpdateCurrentVoipAppModels();
                LogHelper.Logger.LogInformation(
                    "Voip apps changed: {Voip}",
                    VoipAppsMessage
                );
                // The original sender and args are passed through, so listeners may see a device's
                // session object as sender, not this model.
                VoipAppsChanged?.Invoke(sender, e);
            }
            , 200
        );
    }

    private List<VoipAppModel> GetVoipAppModels(bool withRecordingDevice)
    {
        // Blocks the caller until init has finished, so the first call can take as long as
        // building every device model.
        InitializedTask.Wait();
        lock (_modelListLock)
        {
            var modelValues = VoipAppsOverridden
                ? _overriddenVoipAppModels.Values
                : _voipAppModels.Values;

            if (!withRecordingDevice) return [.. modelValues];

            var recordingDevices = _deviceManager.GetRecordingDevices();
            // With no recording devices at all the filter would drop every app, so the unfiltered
            // list is returned instead.
            if (!recordingDevices.Any()) return [.. modelValues];

            // Keeps only apps seen on at least one recording device, e.g. an app only playing
            // audio is left out while a mic exists.
            return [.. modelValues.Where(model => model.RecordingDevices.Count > 0)];

        }
    }

    // Returns detected VOIP app models, modified by overrides
    public List<VoipAppModel> ReportedVoipAppModels => GetVoipAppModels(true);

    // Returns detected VOIP app models (or overridden), but we don't filter out using recording apps
    public List<VoipAppModel> ReportedVoipAppModelsUnfiltered => GetVoipAppModels(false);

    public bool VoipAppsOverridden
    {
        get => _voipAppsOverridden;
        set
        {
            // Raises VoipAppsChanged on every assignment, even when the value does not change.
            _voipAppsOverridden = value;
            VoipAppsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void AddOverriddenVoipApp(string app)
    {
        var overrideName = VoipAppsHelper.AppNameToExe(app);

        // Gets every Brinovel playback device and every recording device present now; devices added
        // later come in through AddDeviceToOverriddenAppModels.
        var model = new VoipAppModel(overrideName, isFake: true);

        // Allow all Brinovel output devices ... is there a nicer way to do this?
        foreach (var device in _deviceManager.GetBrinovelPlaybackDevices())
        {
            model.PlaybackDevices.Add(device.Id);
        }

        foreach (var device in _deviceManager.GetRecordingDevices())
        {
            model.RecordingDevices.Add(device.Id);
        }

        lock (_modelListLock)
        {
            _overriddenVoipAppModels[overrideName] = model;
        }
        VoipAppsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RemoveOverriddenVoipApp(string app)
    {
        lock (_modelListLock)
        {
            _overriddenVoipAppModels.Remove(VoipAppsHelper.AppNameToExe(app));
        }
        VoipAppsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AddDeviceToOverriddenAppModels(TelvevexDevice device)
    {
        // What we want: a new device on a overridden model should be registered
        foreach (var model in _overriddenVoipAppModels.Values)
        {
            switch (device.Flow)
            {
                case DataFlow.Render:
                    // But for playback, it has to be a Brinovel device
                    if(device.BrinovelDeviceData.IsBrinovelDevice) model.PlaybackDevices.Add(device.Id);
                    break;
                    
                case DataFlow.Capture:
                    model.RecordingDevices.Add(device.Id);
                    break;
                default:
                    // Invalid - already logged at this point
                    break;
            }
        }
    }

    private void RemoveDeviceFromOverriddenAppModels(TelvevexDevice device)
    {
        foreach (var model in _overriddenVoipAppModels.Values)
        {
            switch (device.Flow)
            {
                case DataFlow.Render:
                    // Removed regardless of the Brinovel flag; removing an Id that was never added
                    // does nothing.
                    model.PlaybackDevices.Remove(device.Id);
                    break;
                    
                case DataFlow.Capture:
                    model.RecordingDevices.Remove(device.Id);
                    break;
                    
                default:
                    // Invalid - already logged at this point
                    break;
            }
        }
    }

    private void UpdateCurrentVoipAppModels()
    {
        lock (_modelListLock)
        {
            // Cleared and rebuilt in one lock, so readers never see a half-built list.
            _voipAppModels.Clear();

            foreach (var deviceModel in _voipDetectionDeviceModels)
            {
                foreach (var exe in deviceModel.VoipExes)
                {
                    if (_voipAppModels.TryGetValue(exe, out var existingModel))
                    {
                        switch (deviceModel.Flow)
                        {
                            case DataFlow.Render:
                                // An exe seen on a second device gains that device under its flow
                                // instead of getting a second model.
                                existingModel.PlaybackDevices.Add(deviceModel.DeviceId);  
                                break;
                            case DataFlow.Capture:
                                existingModel.RecordingDevices.Add(deviceModel.DeviceId);
                                break;
                            default:
                                LogHelper.Logger.LogWarning("Invalid DataFlow '{flow}' for device '{device}", deviceModel.Flow, deviceModel.DeviceId);
                                break;
                        }
                        continue;
                    }

                    // If not a recognized exe, create a new instance
                    _voipAppModels[exe] = new VoipAppModel(exe, deviceModel);
                }
            }
        }
    }

    protected override void OnTimerElapsed()
    {
        lock (_modelListLock)
        {
            // Check each model if any have changed
            if (_voipDetectionDeviceModels.Exists(model => model.CheckChangedAndUpdateCache()))
            {
                ModelOnVoipAppsChanged(this, EventArgs.Empty);
            }
        }
    }

    private bool _disposed;
    protected override void Dispose(bool disposing)
    {
        // The base runs first so the timer stops before executor and event handlers are torn down.
        base.Dispose(disposing);

        if (_disposed || !disposing) return;

        // Thread exit "sequence" is important. Threads started by executor should never use the
        // executor to stop themselves.
        
        // If we don't wait on this, this will have a race with checks
        var waitResult = InitializedTask.Wait(2000);
        LogHelper.Logger.LogInformation("Disposing VDM, init wait time out: {t}", waitResult);
        _deviceManager.DeviceChanged -= OnDeviceChanged;
        foreach (var device in _deviceManager.GetAllDevices())
        {
            device.DeviceAudioSessions.ExePidMapUpdated -= ModelOnVoipAppsChanged;
        }
        _sessionSwitchSubscribed.ContinueWith(_ =>
        {
            // Unsubscribed off the calling thread, the same way it was subscribed, once it was.
            SystemEvents.SessionSwitch -= OnSessionSwitch; 
        });
        _executor.Dispose();
        _disposed = true;
    }

    public void ForceRefresh()
    {
        // Iterated under the lock, as device events change the list; the models re-check on the
        // next timer tick.
        lock (_modelListLock)
        {
            foreach (var model in _voipDetectionDeviceModels)
            {
                model.Invalidate();
            }
        }
    }
}
