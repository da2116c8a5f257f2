// Stand-in for the Microsoft.Win32.SystemEvents package (Windows only) on a non-Windows build. The
// events come from state files under STANDIN_HOME, polled every 100 ms while an event has handlers:
//  - session/switch: a SessionSwitchReason name (SessionLock, SessionUnlock, ConsoleConnect, ...);
//    each change raises SessionSwitch with that reason.
//  - display/displays.json (the display stand-in's file): each change raises DisplaySettingsChanged.
//  - power/state (the power stand-in's file): "suspend" raises PowerModeChanged(Suspend), "resume"
//    PowerModeChanged(Resume), anything else PowerModeChanged(StatusChange).
namespace Microsoft.Win32;

public enum SessionSwitchReason
{
    ConsoleConnect = 1,
    ConsoleDisconnect = 2,
    RemoteConnect = 3,
    RemoteDisconnect = 4,
    SessionLogon = 5,
    SessionLogoff = 6,
    SessionLock = 7,
    SessionUnlock = 8,
    SessionRemoteControl = 9
}

public class SessionSwitchEventArgs(SessionSwitchReason reason) : EventArgs
{
    public SessionSwitchReason Reason { get; } = reason;
}

public delegate void SessionSwitchEventHandler(object sender, SessionSwitchEventArgs e);

public enum PowerModes
{
    Resume = 1,
    StatusChange = 2,
    Suspend = 3
}

public class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}

public delegate void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e);

public static class SystemEvents
{
    private static readonly SourceEvent<SessionSwitchEventHandler> Session = new(("session", "switch"), (h, text) =>
    {
        if (Enum.TryParse(text, true, out SessionSwitchReason reason))
        {
            h(null!, new SessionSwitchEventArgs(reason));
        }
    });

    private static readonly SourceEvent<EventHandler> Display = new(("display", "displays.json"), (h, _) => h(null, EventArgs.Empty));

    private static readonly SourceEvent<PowerModeChangedEventHandler> Power = new(("power", "state"), (h, text) =>
        h(null!, new PowerModeChangedEventArgs(text?.ToLowerInvariant() switch
        {
            "suspend" => PowerModes.Suspend,
            "resume" => PowerModes.Resume,
            _ => PowerModes.StatusChange
        })));

    public static event SessionSwitchEventHandler SessionSwitch
    {
        add => Session.Add(value);
        remove => Session.Remove(value);
    }

    public static event EventHandler DisplaySettingsChanged
    {
        add => Display.Add(value);
        remove => Display.Remove(value);
    }

    public static event PowerModeChangedEventHandler PowerModeChanged
    {
        add => Power.Add(value);
        remove => Power.Remove(value);
    }

    /// <summary>Handlers of one event, and the watch of its state file while there are any.</summary>
    private sealed class SourceEvent<THandler>((string Folder, string File) source, Action<THandler, string?> raise)
        where THandler : Delegate
    {
        private THandler? _handlers;
        private Timer? _watch;

        public void Add(THandler handler)
        {
            lock (this)
            {
                _handlers = (THandler)Delegate.Combine(_handlers, handler);
                _watch ??= StandIn.StandInHome.Watch(
                    () => StandIn.StandInHome.ReadText(StandIn.StandInHome.PathOf(source.Folder, source.File)),
                    text =>
                    {
                        if (_handlers is { } handlers)
                        {
                            raise(handlers, text);
                        }
                    });
            }
        }

        public void Remove(THandler handler)
        {
            lock (this)
            {
                _handlers = (THandler?)Delegate.Remove(_handlers, handler);
                if (_handlers == null)
                {
                    _watch?.Dispose();
                    _watch = null;
                }
            }
        }
    }
}
