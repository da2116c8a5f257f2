// Stand-in support (no Windows counterpart): locates the STANDIN_HOME state folder and watches a
// state file there, so the Vanara stand-ins below (hinge sensor, power, display, WTS) act on it.
namespace Vanara.StandIn;

internal static class StandInPoll
{
    public static string Home => Environment.GetEnvironmentVariable("STANDIN_HOME") is { Length: > 0 } home
        ? home
        : Path.Combine(Path.GetTempPath(), "standin");

    public static string PathOf(params string[] parts) => Path.Combine([Home, .. parts]);

    public static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Calls onChange with the new text each time the file's content differs from the last read;
    /// the first read is only remembered, or reported too when reportInitial. Dispose the timer to
    /// stop watching.
    /// </summary>
    public static Timer Watch(string path, Func<int> intervalMs, Action<string?> onChange, bool reportInitial = false)
    {
        var last = reportInitial ? null : ReadText(path);
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            var now = ReadText(path);
            if (now != last)
            {
                last = now;
                try { onChange(now); } catch { /* a failing callback is like a failing COM sink */ }
            }
            timer?.Change(intervalMs(), Timeout.Infinite);
        });
        timer.Change(intervalMs(), Timeout.Infinite);
        return timer;
    }
}
