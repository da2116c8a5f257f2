/*
 * Polls a device's audio sessions on a timer while anyone is subscribed and turns the readings
 * into change events. Adding a DeviceActivity handler raises a subscriber count and starts the
 * timer, and the count reaching zero stops it. Each tick reads the master peak level and
 * per-process level arrays from DeviceAudioSessions. It stores them through setters that raise
 * DeviceActivity only on a real change, and flags rogue audio when another process has level data.
 * Endpoint volume notifications are forwarded as VolumeChanged events whether or not the timer
 * runs, from construction until Dispose.
 */
using ElraBex.Helper;
using TelbeRia.Events;
using TelbeRia.Interfaces;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

namespace TelbeRia.Models;

public sealed class DeviceActivityMonitor : TimerProviderBase
{
    /// <summary>
    /// Rate argument handed to TimerProviderBase in the constructor.
    /// </summary>
    private const double FRAMES_PER_SEC = 20.0;
    
    private readonly ICLMMDevice _mmDevice;

    private readonly DeviceAudioSessions _deviceAudioSessions;
    
    private double _peakLevel;

    public double PeakLevel
    {
        get => _peakLevel;
        private set
        {
            // Changes that MathHelper.AreEquivalent judges equivalent are dropped, so a steady
            // signal does not raise PeakLevelChanged on every tick.
            if (MathHelper.AreEquivalent(_peakLevel, value, 5)) 
                return;

            _peakLevel = value;
        
            _eventHandlers?.Invoke(this, new DeviceActivityEventArgs(
            DeviceActivityEventArgs.Type.PeakLevelChanged));
        }
    } 

    private bool _detectedRogueAudio;

    public bool DetectedRogueAudio
    {
        get => _detectedRogueAudio;
        private set
        {
            if (_detectedRogueAudio == value)
                return;

            _detectedRogueAudio = value;
            _eventHandlers?.Invoke(this, new DeviceActivityEventArgs(DeviceActivityEventArgs.Type.RogueAudioChanged));
        }
    }
    private Dictionary<uint, double[]> _levelsMap = new ();
    public Dictionary<uint, double[]> LevelsMap
    {
        get => _levelsMap;
        private set
        {
            // The new dictionary replaces the old one only when DictionaryHelper.Equals finds a
            // difference, so unchanged levels raise no event and the previous instance stays in
            // place.
            if (DictionaryHelper.Equals(_levelsMap, value))
                return;
            
            _levelsMap = value;
            _eventHandlers?.Invoke(this, new DeviceActivityEventArgs(
                DeviceActivityEventArgs.Type.SessionLevelsChanged));
        }
    }
    
    private AudioVolumeNotificationData? _volumeChangedData;
    public AudioVolumeNotificationData? VolumeChangedData
    {
        get => _volumeChangedData;
        private set
        {
            // No equality check here: every endpoint volume notification raises VolumeChanged,
            // even with identical data.
            _volumeChangedData = value;
            _eventHandlers?.Invoke(this, new DeviceActivityEventArgs(
                DeviceActivityEventArgs.Type.VolumeChanged));
        }
    }

    private EventHandler<DeviceActivityEventArgs>? _eventHandlers;

    public event EventHandler<DeviceActivityEventArgs>? DeviceActivity
    {
        add
        {
            _eventHandlers += value;
            // The count rises on every add, so StartMonitoring runs for each new subscriber and
            // not just the first; it returns to zero, stopping the timer, only after as many
            // removes as adds.
            _subscriberCount++;
            LogHelper.Logger.LogDebug("Added subscriber, count at {Count}", _subscriberCount);
            
            if (_subscriberCount > 0) StartMonitoring();
        }
        remove
        {
            _eventHandlers -= value;
            _subscriberCount--;

            LogHelper.Logger.LogDebug("Removed subscriber, count at {Count}", _subscriberCount);
            if (_subscriberCount == 0) StopMonitoring();
        }
    }

    public bool IsMonitoring => base.TimerEnabled;

    private int _subscriberCount;

    public DeviceActivityMonitor(DeviceBase device) : base(FRAMES_PER_SEC, false)
    {
        _mmDevice = device.MMDevice;
        _deviceAudioSessions = device.DeviceAudioSessions;

        // Volume events flow from construction until Dispose, even while the timer is stopped; for
        // CLMMDevice the AudioEndpointVolume wrapper is cached, so Dispose unsubscribes from the
        // same object.
        _mmDevice.AudioEndpointVolume.OnVolumeNotification += OnVolumeNotification;

    }

    public double GetMaxLevelForProcessId(int processId)
    {
        // Keys are uint, so a negative id never matches and yields 0.0, as does an empty level array.
        var values = LevelsMap.Where(kvp => kvp.Key == processId).ToList();
        // Example: with LevelsMap holding {1234: [0.2, 0.7]}, asking for 1234 returns 0.7.
        return values.Count == 0 ? 0.0 : values[0].Value.DefaultIfEmpty().Max();
    }

    private void OnVolumeNotification(AudioVolumeNotificationData data)
    {
        VolumeChangedData = data;
    }

    private void StartMonitoring()
    {
        StartTimer();
    }

    private void StopMonitoring()
    {
        StopTimer();
    }

    protected override void OnTimerElapsed()
    {
        try
        {  
            // The peak level and the per-session levels are read in that order on each tick, and
            // rogue detection then uses LevelsMap as just set.
            PeakLevel = _deviceAudioSessions.MasterPeakLevel;
            LevelsMap = _deviceAudioSessions.QueryLevels(null);
            // Any session with level data from another process counts. Empty arrays are ignored,
            // and the uint key is compared with the int process id as a long.
            DetectedRogueAudio = LevelsMap.Any(kvp => kvp.Value.Length != 0 && kvp.Key != Environment.ProcessId);
        }
        catch (Exception e)
        {
            LogHelper.Logger.LogError(e, "Exception during querying levels in timer");
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal runs first, and the volume handler is removed only on explicit disposal,
        // undoing the subscription made in the constructor.
        base.Dispose(disposing);
        if (!disposing)
            return;
        
        _mmDevice.AudioEndpointVolume.OnVolumeNotification -= OnVolumeNotification;
    }
}
