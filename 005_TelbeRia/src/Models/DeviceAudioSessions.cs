/*
 * Tracks the audio sessions of one device. It keeps an event handler per session, a map from
 * executable name to the pids of active sessions, and each session's state as seen at the last
 * rebuild. ReconcileSessionsAndPidsIfNeeded rebuilds the map only while the invalidated flag is
 * set. AddProcess, RemoveProcess, Invalidate and CheckSessionStatesChanged set that flag, and the
 * first two also queue a delayed rebuild on a single-thread executor. A failed rebuild calls
 * RefreshAudioSessionManager between retries, and that refresh holds the same lock as QueryLevels.
 * If construction fails, the instance is flagged, and refreshes, rebuilds and level queries do
 * nothing.
 */
using TelbeRia.Events;
using TelbeRia.Helper;
using TelbeRia.Interfaces;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using NAudio.CoreAudioApi;
using EventArgs = System.EventArgs;
using NAudio.CoreAudioApi.Interfaces;

namespace TelbeRia.Models;

public sealed class DeviceAudioSessions : IDisposable, IManageAudioSessions
{
    /// <summary>
    /// Raised at the end of each successful rebuild, while the map lock is still held.
    /// </summary>
    public event EventHandler<EventArgs>? ExePidMapUpdated;
    private readonly ICLMMDevice _mmDevice;
    private bool _disposed;
    /// <summary>
    /// Maps executable names to the pids of their active sessions. The dictionary instance is also
    /// the lock for rebuilding, reading and invalidating.
    /// </summary>
    private ConcurrentDictionary<string, HashSet<uint>> ExeToPidMap { get; } = new();
    private string? _friendlyName;
    /// <summary>
    /// Cleared after the first level-query failure, so that error is logged once per instance.
    /// </summary>
    private bool _logQueryErrors = true;
    private readonly SingleThreadExecutor _executor;
    /// <summary>
    /// True only when the constructor created the executor itself. Dispose releases the executor
    /// only in that case.
    /// </summary>
    private readonly bool _shouldDisposeExecutor;
    /// <summary>
    /// Set when the constructor throws. Checked by refresh, reconcile, QueryLevels and Dispose.
    /// </summary>
    private readonly bool _invalidAsm;

    /// <summary>
    /// Holds the task returned by the most recent QueueReconcile call and is replaced on every
    /// call.
    /// </summary>
    public Task<Task>? ReconcileTask { get; private set; }

    private readonly ConcurrentDictionary<string, AudioSessionEventHandler> _sessionHandlers = new();
    /// <summary>
    /// Session states recorded at the last rebuild or at session creation.
    /// CheckSessionStatesChanged compares current states against these.
    /// </summary>
    private readonly ConcurrentDictionary<string, AudioSessionState> _previousSessionStates = new();
    /// <summary>
    /// Sessions from the last rebuild, keyed by instance id, so their current state can be read
    /// later.
    /// </summary>
    private readonly ConcurrentDictionary<string, ICLAudioSession> _sessionIdToSessionMap = new();
    /// <summary>
    /// Keeps a manager refresh from replacing sessions while QueryLevels iterates them.
    /// </summary>
    private readonly object _sessionIteratingLock = new();
    /// <summary>
    /// Taken with TryEnter, so a refresh requested while another is running is dropped instead of
    /// waiting.
    /// </summary>
    private readonly object _refreshingAudioSessionManagerLock = new();
    /// <summary>
    /// Starts true so the first reconcile builds the map.
    /// </summary>
    private bool ExePidMapInvalidated { get; set; } = true;
    public double MasterPeakLevel => _mmDevice.MasterPeakLevel;
    /// <summary>
    /// Read from the device once, then cached for the life of the instance.
    /// </summary>
    private string FriendlyName => _friendlyName ??= _mmDevice.FriendlyName;

    public DeviceAudioSessions(ICLMMDevice device, SingleThreadExecutor? executor = null)
    {
        // The executor is owned, and later disposed, only when none was passed in.
        _shouldDisposeExecutor = executor == null;
        _executor = executor ?? new SingleThreadExecutor();
        _mmDevice = device;
        try
        {
            LogHelper.Logger.LogInformation("Initializing ASM");
            // Handlers must exist before the first rebuild. Any exception in either step is caught
            // below and marks the manager invalid instead of escaping the constructor.
            InitializeWithAudioSessionManager(_mmDevice.AudioSessionManager);
            LogHelper.Logger.LogInformation("Reconciling");
            ReconcileSessionsAndPidsIfNeeded();
            _invalidAsm = false;
        }
        catch (Exception e)
        {
            LogHelper.Logger.LogError(e, "Catastrophic error with ASM");
            _invalidAsm = true;
        }
    }

    /// <summary>
    /// Rebuilds the map if it is invalidated, then drops every pid that RuntimeHelper.IsPidValid
    /// rejects, all under the map lock. The returned dictionary is the live field, not a copy. A
    /// key whose pids all fail stays with an empty set, so {"a.exe": {10, 11}} with both gone
    /// becomes {"a.exe": {}}.
    /// </summary>
    public ConcurrentDictionary<string, HashSet<uint>> GetExeToPidMap()
    {
        lock (ExeToPidMap)
        {
            this.ReconcileSessionsAndPidsIfNeeded();

            //now check that the pids are still valid...
            foreach (var (_, pidHash) in ExeToPidMap)
            {
                pidHash.RemoveWhere(pid =>
                {
                    bool isStale = !RuntimeHelper.IsPidValid(pid);
                    if (isStale)
                    {
                        LogHelper.Logger.LogDebug("Removing invalid pid {pid}", pid);
                    }

                    return isStale;
                });
            }

            return ExeToPidMap;
        }
    }

    /// <summary>
    /// Reloads the session list and creates one handler per session id not already known; a failure
    /// on one session is logged and skipped. Session states are not recorded here. The
    /// OnSessionCreated subscription is added at the end on every call, so callers must remove the
    /// old one first.
    /// </summary>
    private void InitializeWithAudioSessionManager(ICLAudioSessionManager asm)
    {
        asm.RefreshSessions();
        foreach (var session in asm.Sessions)
        {
            try
            {
                //check if we already have a handler for this session
                var sessionId = session.SessionInstanceIdentifier;
                if (_sessionHandlers.ContainsKey(sessionId))
                {
                    LogHelper.Logger.LogInformation(
                        "Did not create AudioSessionEventHandler for PID {Pid} because it already exists (SessionId: {Sid}",
                        session.ProcessId, sessionId);
                    continue;
                }

                AudioSessionEventHandler sessionEventsHandler = new(this, session);
                _sessionHandlers[sessionId] = sessionEventsHandler;
            }
            catch (Exception e)
            {
                LogHelper.Logger.LogError("Exception during registering event clients: {Exception}", e.ToString());
            }
        }

        asm.OnSessionCreated += OnSessionCreated;
    }

    /// <summary>
    /// Unregisters and clears all handlers, detaches from the current manager, empties the map,
    /// marks it invalid, has the device refresh its manager, and registers everything again. The
    /// order matters: the subscription is removed from the manager in use before the device
    /// refreshes it, and is reattached by InitializeWithAudioSessionManager afterward.
    /// </summary>
    public void RefreshAudioSessionManager()
    {
        if (_invalidAsm)
        {
            return;
        }

        if (!Monitor.TryEnter(_refreshingAudioSessionManagerLock))
        {
            LogHelper.Logger.LogDebug("Discarding refresh Audio Session Manager request for {Device}", FriendlyName);
            return;
        }

        try
        {
            LogHelper.Logger.LogInformation("RefreshAudioSessionManager Getting Lock");
            lock (_sessionIteratingLock)
            {
                LogHelper.Logger.LogInformation("RefreshAudioSessionManager Got Lock");
                foreach (var (_, sessionEventsHandler) in _sessionHandlers)
                {
                    sessionEventsHandler.Unregister();
                }

                _sessionHandlers.Clear();

                _mmDevice.AudioSessionManager.OnSessionCreated -= OnSessionCreated;

                ExeToPidMap.Clear();
                // The emptied map is rebuilt on the next request.
                ExePidMapInvalidated = true;
                _mmDevice.RefreshAudioSessionManager();
                InitializeWithAudioSessionManager(_mmDevice.AudioSessionManager);
            }

            LogHelper.Logger.LogInformation("RefreshAudioSessionManager Released Lock");
        }
        finally
        {
            Monitor.Exit(_refreshingAudioSessionManagerLock);
        }
    }

    /// <summary>
    /// Locks on the handler dictionary itself, not on the iterating lock. It skips ids that already
    /// have a handler and records the new session's state. The session is not added to
    /// _sessionIdToSessionMap, so the next CheckSessionStatesChanged finds the id missing and
    /// invalidates the map, and the next rebuild then includes the session.
    /// </summary>
    private void OnSessionCreated(object? sender, AudioSessionCreatedEventArgs args)
    {
        lock (_sessionHandlers)
        {
            //When a new process starts, subscribe to its session events

            var session = args.Session;
            var sessionId = session.SessionInstanceIdentifier;
            var pid = session.ProcessId;
            //check if we already have a handler for this session
            if (_sessionHandlers.ContainsKey(sessionId))
            {
                LogHelper.Logger.LogInformation(
                    "Did not create AudioSessionEventHandler for PID {Pid} because it already exists (SessionId: {Sid})",
                    pid, sessionId);
                return;
            }

            var pname = session.ExeName;
            AudioSessionEventHandler sessionEventsHandler = new(this, session);
            _sessionHandlers[sessionId] = sessionEventsHandler;
            var state = session.State;
            _previousSessionStates[sessionId] = state;
            LogHelper.Logger.LogInformation("New session {Session} pid {PID}", pname, pid);
        }
    }

    /// <summary>
    /// Pid is always the same or less specific than exeName.
    /// eg. if you're adding the process Google Chrome.exe and pid 12345, then you're also adding the exe Google Chrome.exe
    /// but you are not adding the pid 12345.  Google Chrome.exe probably also has other pids.
    /// You are adding an entry that says "ChromeProcess with this particular pid is now known to be rendering audio"
    /// </summary>
    /// <param name="exeName"></param>
    /// <param name="pid"></param>
    public void AddProcess(string exeName, uint pid)
    {
        // The exe name and pid are not used. The map is rebuilt from the session manager rather
        // than edited entry by entry.
        QueueReconcile();
    }

    public void RemoveProcess(string exeName, uint pid)
    {
        QueueReconcile();
    }

    private void QueueReconcile()
    {
        // The flag is set before queueing, so any rebuild that runs first, including one from
        // GetExeToPidMap or QueryLevels, already sees the change.
        ExePidMapInvalidated = true;
        // Passes a 200 ms delay and a per-device name to the executor's debounce queue.
        ReconcileTask = _executor.QueueNamedDebounce(
            _ => { ReconcileSessionsAndPidsIfNeeded(); },
            DelayMilliseconds: 200,
            Name: "Reconciler: " + FriendlyName);
    }

    /// <summary>
    /// Finds the handler by a linear search. When it is absent, the default pair has a null key and
    /// nothing is removed. TryRemove with the pair removes the entry only if the key still maps to
    /// that same handler.
    /// </summary>
    public void NotifyUnregistered(IAudioSessionEventsHandler handler)
    {
        var kvp = _sessionHandlers.FirstOrDefault(pair => pair.Value == handler);
        if (kvp.Key != null)
        {
            _sessionHandlers.TryRemove(kvp);
        }
    }

    /// <summary>
    /// Used when opening the devicepicker
    /// </summary>
    /// <returns></returns>
    public string GetDeviceName()
    {
        return FriendlyName;
    }

    /// <summary>
    /// Inside the map lock, it returns early unless the map is invalidated and the manager is
    /// valid. Otherwise it reloads sessions, clears all three maps and refills them. Every session
    /// goes into the id and state maps; only active sessions are grouped into the exe map. For
    /// example, chrome pid 100 active, chrome pid 200 active and game pid 300 inactive give
    /// {"chrome": {100, 200}}, with states stored for all three.
    /// </summary>
    private void ReconcileSessionsAndPidsIfNeeded()
    {
        var action = () =>
        {
            lock (ExeToPidMap)
            {
                //THREAD SAFETY IMPORTANT!
                //http://stackoverflow.com/questions/7562221/how-to-instantly-notify-observablecollection-that-inner-value-of-property-has-ch
                //http://www.telerik.com/help/winforms/basicdata-combobox-features-collection-change-notification.html

                //NEVER try to invoke on the UI thread from here!

                if (!ExePidMapInvalidated || _invalidAsm)
                {
                    return; //no changes.
                }

                LogHelper.Logger.LogInformation("Refresh sessions started for {Dev}", FriendlyName);
                _mmDevice.AudioSessionManager.RefreshSessions();
                LogHelper.Logger.LogInformation("Refresh sessions ended for {Dev}", FriendlyName);
                ExeToPidMap.Clear();
                _previousSessionStates.Clear();
                _sessionIdToSessionMap.Clear();
                foreach (var session in _mmDevice.AudioSessionManager.Sessions)
                {
                    var sessionId = session.SessionInstanceIdentifier;
                    _sessionIdToSessionMap[sessionId] = session;
                    _previousSessionStates[sessionId] = session.State;
                    if (session.State == AudioSessionState.AudioSessionStateActive)
                    {
                        var pid = session.ProcessId;
                        var exeName = session.ExeName;
                        LogHelper.Logger.LogInformation("refresh detected active {exeName} {pid} {dev}", exeName, pid,
                            FriendlyName);
                        //Add to existing entry
                        if (ExeToPidMap.TryGetValue(exeName, out var pidListInDict))
                        {
                            pidListInDict.Add(pid);
                        }
                        else
                        {
                            //New entry
                            ExeToPidMap[exeName] = [pid];
                        }
                    }
                }

                // Cleared only after the loop completes, so an exception leaves the flag set for
                // the next attempt.
                ExePidMapInvalidated = false;
                ExePidMapUpdated?.Invoke(this, EventArgs.Empty);
            }
        };

        // Before the next attempt, the manager is rebuilt. That rebuild sets the invalidated flag
        // again, so the retry does a full rebuild.
        Action<Exception, int> onError = (e, retryCount) =>
        {
            LogHelper.Logger.LogInformation(
                "Exception while reconciling exes/pids/sessions on device {Device}, attempt {Attempt}. This usually means the audio session manager is in a bad state: {Exception}",
                _mmDevice.FriendlyName, retryCount + 1, e.ToString());
            RefreshAudioSessionManager();
        };

        Action<Exception, int> onFatal = (e, retries) =>
        {
            LogHelper.Logger.LogError(e, "Could not reconcile sessions and PIDs after {Retries}", retries);
        };

        // Passes 3 and a 100 ms interval to RetryOnException as its retry settings. onFatal only
        // logs.
        RuntimeHelper.RetryOnException(action, onError, onFatal, 3, TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Returns true, and invalidates the map, if any recorded session is missing from the session
    /// map, has a different state, or throws while being read. All stops at the first such case.
    /// With no recorded states it returns false. The recorded states are not updated here; they
    /// change only at the next rebuild or session creation.
    /// </summary>
    public bool CheckSessionStatesChanged()
    {
        bool allMatch = _previousSessionStates.All(pair =>
        {
            try
            {
                var sessionId = pair.Key;
                if (!_sessionIdToSessionMap.TryGetValue(sessionId, out var session))
                {
                    LogHelper.Logger.LogWarning(
                        "Session Id {id} was not found in session map.  Need to refresh", sessionId);
                    return false;
                }

                var currentSessionState = session.State;
                var previousSessionState = pair.Value;
                var changed = currentSessionState != previousSessionState;
                if (changed)
                {
                    LogHelper.Logger.LogWarning("Session for {name} was {previous} but is now {current}", session.ExeName,
                        previousSessionState, currentSessionState);
                }

                return !changed;
            }
            catch (Exception e)
            {
                LogHelper.Logger.LogError(
                    "Exception occurred while checking previous session states. Invalidating ExePidMap.{nl}{e}",
                    Environment.NewLine, e);
                return false;
            }
        });
        if (!allMatch)
        {
            Invalidate();
        }

        return !allMatch;
    }

    /// <summary>
    /// Does nothing on the finalizer path. Otherwise it disposes the executor only if owned,
    /// detaches from the manager only if construction succeeded, and unregisters every handler.
    /// Setting _disposed makes QueryLevels return an empty result.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        if (_shouldDisposeExecutor)
        {
            _executor.Dispose();
        }

        if (!_invalidAsm)
        {
            _mmDevice.AudioSessionManager.OnSessionCreated -= OnSessionCreated;
        }

        foreach (var (_, sessionEventsHandler) in _sessionHandlers)
        {
            sessionEventsHandler.Unregister();
        }


        _disposed = true;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~DeviceAudioSessions()
    {
        Dispose(false);
    }


    /// <summary>
    /// This method will block while it waits for the query.  It shouldn't normally wait, though.
    /// Audio session levels are queried continuously and in the background.  The blocking behavior
    /// would normally only happen right at the very beginning when first querying.
    /// </summary>
    /// <returns></returns>
    public Dictionary<uint, double[]> QueryLevels(Func<uint, bool>? pidIncludeFilter = null)
    {
        // An empty dictionary is returned rather than null when there is nothing to query.
        if (_disposed || _invalidAsm)
        {
            return new Dictionary<uint, double[]>();
        }

        ReconcileSessionsAndPidsIfNeeded();

        // Holding this lock keeps a concurrent refresh from swapping sessions mid-loop. The
        // refresh in the catch block takes the same lock again on this thread, which Monitor
        // allows.
        lock (_sessionIteratingLock)
        {
            Dictionary<uint, double[]> sessionLevels = new();
            try
            {
                foreach (var session in _mmDevice.AudioSessionManager.Sessions)
                {
                    if (session.State != AudioSessionState.AudioSessionStateActive)
                    {
                        continue;
                    }

                    // A null filter includes every pid. If two active sessions share a pid, the
                    // later session's peaks overwrite the earlier ones.
                    if (pidIncludeFilter?.Invoke(session.ProcessId) ?? true)
                    {
                        sessionLevels[session.ProcessId] = session.AudioMeterPeakValues;
                    }
                }
            }
            catch (Exception e)
            {
                // Levels collected before the exception are still returned. After the first
                // failure is logged, later failures only trigger a refresh.
                if (_logQueryErrors)
                {
                    LogHelper.Logger.LogError("Exception during querying levels: {Exception}", e.ToString());
                    _logQueryErrors = false;
                }

                RefreshAudioSessionManager();
            }

            return sessionLevels;
        }
    }

    public void Invalidate()
    {
        // Taking the map lock keeps this from interleaving with a rebuild that is about to clear
        // the flag.
        lock (ExeToPidMap)
        {
            ExePidMapInvalidated = true;
        }
    }
}
