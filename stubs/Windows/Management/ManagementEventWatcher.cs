// Stand-in for System.Management's ManagementEventWatcher (WMI events) on a non-Windows build, for
// the query RegistryValueChangeEvent only: "SELECT * FROM RegistryValueChangeEvent WHERE
// Hive = '...' AND KeyPath = '...' AND ValueName = '...'" (WQL string escapes \\ and \').
// After Start, the value in the registry stand-in's folder tree is polled every 100 ms and each
// change of it (set, changed, deleted) raises EventArrived on a pool thread.
using System.Text.RegularExpressions;

namespace System.Management;

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

public class EventArrivedEventArgs : EventArgs
{
    internal EventArrivedEventArgs()
    {
    }
}

public class ManagementEventWatcher : IDisposable
{
    private readonly Dictionary<string, string> _conditions;
    private Timer? _timer;

    public ManagementEventWatcher(string query)
    {
        if (!query.Contains("RegistryValueChangeEvent", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("The stand-in watches RegistryValueChangeEvent only: " + query);
        }

        _conditions = Regex.Matches(query, @"(\w+)\s*=\s*'((?:[^'\\]|\\.)*)'")
            .ToDictionary(m => m.Groups[1].Value, m => Regex.Unescape(m.Groups[2].Value), StringComparer.OrdinalIgnoreCase);
    }

    public event EventArrivedEventHandler? EventArrived;

    public void Start()
    {
        var hive = _conditions["Hive"];
        var keyPath = _conditions["KeyPath"];
        var valueName = _conditions.GetValueOrDefault("ValueName", "");
        _timer ??= StandIn.StandInHome.Watch(() => StandIn.Win32.Registry.ReadValueEntry(hive, keyPath, valueName),
            _ => EventArrived?.Invoke(this, new EventArrivedEventArgs()));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();
}
