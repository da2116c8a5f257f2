// Stand-in for the System.Diagnostics.EventLog package (Windows only) on a non-Windows build.
// An entry is appended as one line to $STANDIN_HOME/eventlog/<log>.log:
// "<local time yyyy-MM-dd HH:mm:ss> <EntryType> <source> <event id>: <message>" (line breaks in the
// message written as "\n"). Sources are registered in $STANDIN_HOME/eventlog/sources.txt
// ("<source>=<log>" lines); an unregistered source writes to the Application log.
namespace System.Diagnostics;

public enum EventLogEntryType
{
    Error = 1,
    Warning = 2,
    Information = 4,
    SuccessAudit = 8,
    FailureAudit = 16
}

public class EventLog
{
    private static readonly object Lock = new();

    private static string Folder => StandIn.StandInHome.PathOf("eventlog");

    private static Dictionary<string, string> Sources()
    {
        var file = Path.Combine(Folder, "sources.txt");
        return (File.Exists(file) ? File.ReadAllLines(file) : [])
            .Select(line => line.Split('=', 2))
            .Where(parts => parts.Length == 2)
            .GroupBy(parts => parts[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);
    }

    public static bool SourceExists(string source)
    {
        lock (Lock)
        {
            return Sources().ContainsKey(source);
        }
    }

    public static void CreateEventSource(string source, string logName)
    {
        lock (Lock)
        {
            if (Sources().ContainsKey(source))
            {
                throw new ArgumentException($"Source {source} already exists on the local computer.");
            }

            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, "sources.txt"), $"{source}={logName}{Environment.NewLine}");
        }
    }

    public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID)
    {
        lock (Lock)
        {
            var log = Sources().GetValueOrDefault(source, "Application");
            Directory.CreateDirectory(Folder);
            var text = message.Replace("\r", "").Replace("\n", "\\n");
            File.AppendAllText(Path.Combine(Folder, log + ".log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {type} {source} {eventID}: {text}{Environment.NewLine}");
        }
    }
}
