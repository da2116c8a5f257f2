// Stand-in support (no Windows counterpart), shared by the stand-ins of this assembly: where their state lives (STANDIN_HOME, default
// <temp>/standin), read anew on every call so a test can point it at its own folder.
using System.Text.RegularExpressions;

namespace StandIn;

public static partial class StandInHome
{
    public static string Root =>
        Environment.GetEnvironmentVariable("STANDIN_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Path.GetTempPath(), "standin");

    public static string PathOf(params string[] parts) => Path.Combine([Root, .. parts]);

    /// <summary>A device id as a file name: every char not [A-Za-z0-9._-] becomes '_'.</summary>
    public static string Sanitize(string id) => NotFileNameChar().Replace(id, "_");

    [GeneratedRegex("[^A-Za-z0-9._-]")]
    private static partial Regex NotFileNameChar();

    /// <summary>Writes through a temp file and a move, so a reader never sees half a file.</summary>
    public static void WriteAllTextAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Environment.ProcessId + "." + Environment.CurrentManagedThreadId + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, true);
    }

    public static string? ReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Polls read() every 100 ms and calls onChange with the new result each time it differs from
    /// the last one; the first result is only remembered. Dispose the timer to stop.
    /// </summary>
    public static Timer Watch<T>(Func<T> read, Action<T> onChange)
    {
        var last = read();
        var gate = new object();
        return new Timer(_ =>
        {
            if (!Monitor.TryEnter(gate))
            {
                return;
            }

            try
            {
                var now = read();
                if (!EqualityComparer<T>.Default.Equals(now, last))
                {
                    last = now;
                    onChange(now);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Being rewritten: read again next time.
            }
            finally
            {
                Monitor.Exit(gate);
            }
        }, null, 100, 100);
    }
}
