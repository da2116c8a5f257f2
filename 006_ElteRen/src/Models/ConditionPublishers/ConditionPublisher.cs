/*
 * Keeps tuning publishers on each device from GetBrinovelPlaybackDevices in step with the
 * machine's state. Change events from the VoIP, orientation, contortion, active-user and
 * per-device registry sources all go to ConditionsChanged, which queues a publish on a
 * single-thread executor with a 100 ms debounce delay; a power resume queues one as well. The
 * queued PublishConditionChanges asks the helper whether to write, takes a fresh Conditions
 * snapshot, drops a repeated plain Write and hands the snapshot to every publisher of every
 * device. _lastConditions is written by that queued publish and by the resume handler, which
 * clears it so the next publish is not treated as a repeat.
 */
using ElteRen.Helper;
using ElteRen.Interfaces;
using ElraBex.Helper;
using ElraBex.Models;
using TelbeRia.Events;
using TelbeRia.Helper;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

namespace ElteRen.Models.ConditionPublishers;

public sealed partial class ConditionPublisher : IDisposable
{
    /// <summary>
    /// Delay in milliseconds handed to the executor's named debounce for every queued publish.
    /// </summary>
    private const int DEBOUNCE_TIME_MS = 100;
    private readonly IProvideVoipDetection _voipModel;
    private readonly IProvideOrientation _orientationModel;
    private readonly IProvideContortion _contortionModel;
    private readonly DeviceManager<TelvevexDevice> _deviceManager;
    private readonly SingleThreadExecutor _writeTuningsExecutor;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Blocker-value watchers keyed by device Id; registering the same Id again replaces the entry.
    /// </summary>
    private readonly Dictionary<string, ElraBex.Interfaces.IDataStoreWatcher> _registryWatchers = new();
    private readonly ActiveUserHelper _activeUserHelper;
    private readonly PowerManagementHelper _powerManagementHelper;
    private readonly ConditionPublisherHelper _conditionPublisherHelper;
    /// <summary>
    /// Last snapshot handed to publishers; null at start and after a resume, so the next Write is
    /// never skipped as a repeat.
    /// </summary>
    private Conditions? _lastConditions;

    public ConditionPublisher(
        IProvideVoipDetection voipModel,
        IProvideOrientation orientationModel,
        IProvideContortion contortionModel,
        DeviceManager<TelvevexDevice> deviceManager,
        ActiveUserHelper activeUserHelper
    ){
        _voipModel = voipModel;
        _orientationModel = orientationModel;
        _contortionModel = contortionModel;
        _deviceManager = deviceManager;
        _activeUserHelper = activeUserHelper;
        // Runs before the executor exists and before any publish, so publishers start from
        // cleaned-up state rather than from a bad earlier restore.
        CleanUpDevices();
        _writeTuningsExecutor = new SingleThreadExecutor(_cts.Token);
        _conditionPublisherHelper = new ConditionPublisherHelper(_deviceManager, activeUserHelper);

        // Hooked before the first publish, so a user switch during the VoIP wait below still
        // queues a publish.
        _activeUserHelper.ActiveUserChanged += ConditionsChanged;

        // Blocks the constructor until VoIP detection has initialised, so the first snapshot
        // includes its reported apps.
        _voipModel.InitializedTask.Wait();
        // The first publish is queued before the remaining sources are subscribed; their later
        // changes queue further publishes.
        QueuePublishConditionChanges(true);
        
        voipModel.VoipAppsChanged += ConditionsChanged;
        orientationModel.OrientationChanged += ConditionsChanged;
        orientationModel.DisplayOrientationChanged += ConditionsChanged;
        contortionModel.ContortionChanged += ConditionsChanged;
        deviceManager.DeviceChanged += DeviceChanged;
        _powerManagementHelper = new PowerManagementHelper(powerEvent =>
        {
            LogHelper.Logger.LogInformation("OnPowerEvent = {e}", powerEvent);
            if (powerEvent == PowerManagementHelper.PowerEvent.Resume)
            {
                // Clearing the cache forces the post-resume publish through even if conditions
                // look unchanged.
                _lastConditions = null;
                QueuePublishConditionChanges(true);
            }
        });
        
        // Watchers are only set up for the devices listed at construction time.
        foreach (var device in _deviceManager.GetBrinovelPlaybackDevices())
        {
            RegisterRegistryWatcher(device);
        }
    }

    private void RegisterRegistryWatcher(TelvevexDevice device)
    {
        try
        {
            // If creation throws, the error is logged and the device has no watcher; it still gets
            // publishes from the other triggers.
            var watcher = ApoHelper.CreateTelvevexBlockerWatcher(device);
            watcher.ValueChanged += ConditionsChanged;
            _registryWatchers[device.Id] = watcher;
        }
        catch(Exception e)
        {
            LogHelper.Logger.LogError(e, "Unable to create registry watcher");
        }
    }
    
    private void UnregisterRegistryWatcher(TelvevexDevice device)
    {
        // A device with no watcher, e.g. one whose creation failed, is ignored.
        _registryWatchers.TryGetValue(device.Id, out var watcher);
        if (watcher is null)
        {
            return;
        }

        watcher.ValueChanged -= ConditionsChanged;
        watcher.Dispose();
        _registryWatchers.Remove(device.Id);
    }

    private void CleanUpDevices()
    {
        // do a pass at the start to clean up any badly restored conditions
        var devices = _deviceManager.GetBrinovelPlaybackDevices();
        foreach (var device in devices)
        {
            foreach (var publisher in device.Publishers)
            {
                publisher.CleanUpIfNeeded();
            }
        }
    }

    public void ConditionsChanged(object? sender, EventArgs e)
    {
        QueuePublishConditionChanges();
    }

    private void QueuePublishConditionChanges(bool logWhenSkipWriting = true)
    {
        // The callback's argument is ignored; logWhenSkipWriting is captured from this call.
        _writeTuningsExecutor.QueueNamedDebounce(_ => PublishConditionChanges(logWhenSkipWriting), DelayMilliseconds: DEBOUNCE_TIME_MS);
    }

    private void PublishConditionChanges(bool logWhenSkipWriting)
    {
        try
        {
            var executeAction = _conditionPublisherHelper.ShouldPublishConditions();
            if (executeAction == ExecuteAction.SkipWriting)
            {
                return;
            }
            
            var immediateConditions = GetCurrentConditions();
            // A duplicate is skipped only for a plain Write; other actions always reach
            // publishers.
            if (executeAction == ExecuteAction.Write && Equals(immediateConditions, _lastConditions))
            {
                return;
            }
            // Cached before dispatch, so if a publisher throws, this snapshot still counts as
            // published and an identical Write afterwards is skipped.
            _lastConditions = immediateConditions;

            var devices = _deviceManager.GetBrinovelPlaybackDevices();
            foreach (var device in devices)
            {
                foreach (var publisher in device.Publishers)
                {
                    publisher.HandleConditionChange(immediateConditions, logWhenSkipWriting, executeAction);
                }
            }
        }
        catch (Exception e)
        {
            // Any failure, including a repeated device Id in GetCurrentConditions, is logged and
            // swallowed, ending only this publish.
            LogHelper.Logger.LogError(e, "Catastrophic failure in publishing conditions");
        }
    }

    private Conditions GetCurrentConditions()
    {
        // Reads each model's latest reported values at the moment the publish runs, not values
        // carried by the triggering event.
        var voipAppModels = _voipModel.ReportedVoipAppModels;
        var contortion = _contortionModel.ReportedContortion;
        var orientation = _orientationModel.ReportedOrientation;
        var displayOrientation = _orientationModel.ReportedDisplayOrientation;
        var deviceVolumes = new Dictionary<string, double>();
        foreach (var device in _deviceManager.GetBrinovelPlaybackDevices())
        {
            // Dictionary.Add throws on a repeated Id. MasterVolumeLevel is NAudio's endpoint
            // master level in decibels.
            deviceVolumes.Add(device.Id, device.MMDevice.AudioEndpointVolume.MasterVolumeLevel);
        }

        return new Conditions(voipAppModels, contortion, orientation, displayOrientation, deviceVolumes);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // With disposing false nothing is released.
        if (!disposing)
        {
            return;
        }

        _activeUserHelper.ActiveUserChanged -= ConditionsChanged;
        _voipModel.VoipAppsChanged -= ConditionsChanged;
        _orientationModel.OrientationChanged -= ConditionsChanged;
        _orientationModel.DisplayOrientationChanged -= ConditionsChanged;
        _contortionModel.ContortionChanged -= ConditionsChanged;
        _deviceManager.DeviceChanged -= DeviceChanged;
        _powerManagementHelper.Dispose();
        _cts.Dispose();
        _writeTuningsExecutor.Dispose();
        // Watchers are removed for each device the manager lists at disposal time.
        foreach (var device in _deviceManager.GetBrinovelPlaybackDevices())
        {
            UnregisterRegistryWatcher(device);
        }
    }
}
