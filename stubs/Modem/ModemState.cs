// Stand-in for the modem hardware behind the Windows Mobile Broadband API (wwansvc + MBIM device):
// the modem's state is the file $STANDIN_HOME/modem/modem.ini (key=value lines, README/stubs README
// give the keys). The file is watched; when it changes, the MBN events its changes stand for are
// raised to the sinks advised on the stand-in managers' connection points. Compiled into ZalriNex on
// non-Windows builds only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MbnApi
{
    internal static class ModemState
    {
        private static readonly object fileLock = new object();
        private static Dictionary<string, string> snapshot;
        private static FileSystemWatcher watcher;
        private static Timer pollTimer;

        public static string Folder
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("STANDIN_HOME");
                if (string.IsNullOrEmpty(home))
                    home = Path.Combine(Path.GetTempPath(), "standin");
                return Path.Combine(home, "modem");
            }
        }

        public static string FilePath { get { return Path.Combine(Folder, "modem.ini"); } }

        public static Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            lock (fileLock)
            {
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        if (File.Exists(FilePath))
                        {
                            foreach (string line in File.ReadAllLines(FilePath))
                            {
                                string l = line.Trim();
                                int eq = l.IndexOf('=');
                                if (l.Length == 0 || l.StartsWith("#") || eq <= 0)
                                    continue;
                                values[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
                            }
                        }
                        return values;
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
        }

        public static string Get(Dictionary<string, string> values, string key, string defaultValue)
        {
            string v;
            return values.TryGetValue(key, out v) ? v : defaultValue;
        }

        public static bool Present(Dictionary<string, string> values) { return Get(values, "present", "0") == "1"; }

        /// <summary>Sets keys in the file (other lines kept), written whole through a rename.</summary>
        public static void Write(params string[] keyValues)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(Folder);
                List<string> lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
                for (int i = 0; i < keyValues.Length; i += 2)
                {
                    string key = keyValues[i], line = key + "=" + keyValues[i + 1];
                    int index = lines.FindIndex(l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0) lines[index] = line; else lines.Add(line);
                }
                string tmp = FilePath + ".tmp";
                File.WriteAllLines(tmp, lines);
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null); else File.Move(tmp, FilePath);
            }
            CheckForChanges();
        }

        public static void AppendAtLog(string command)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "at.log"), command + Environment.NewLine);
            }
        }

        /// <summary>
        /// Starts watching the file (again when STANDIN_HOME has changed since); the state at that
        /// moment raises no events.
        /// </summary>
        public static void StartWatching()
        {
            lock (fileLock)
            {
                if (snapshot != null && watcher.Path == Folder)
                    return;
                if (watcher != null)
                {
                    watcher.Dispose();
                    pollTimer.Dispose();
                }
                Directory.CreateDirectory(Folder);
                snapshot = Read();
                watcher = new FileSystemWatcher(Folder, "modem.ini");
                watcher.Changed += (s, e) => CheckForChanges();
                watcher.Created += (s, e) => CheckForChanges();
                watcher.Deleted += (s, e) => CheckForChanges();
                watcher.Renamed += (s, e) => CheckForChanges();
                watcher.EnableRaisingEvents = true;
                // Some file systems drop inotify events for renamed files: look again every second.
                pollTimer = new Timer(_ => CheckForChanges(), null, 1000, 1000);
            }
        }

        private static void CheckForChanges()
        {
            Dictionary<string, string> before, after;
            lock (fileLock)
            {
                if (snapshot == null)
                    return;
                after = Read();
                before = snapshot;
                if (before.Count == after.Count && before.All(kv => Get(after, kv.Key, null) == kv.Value))
                    return;
                snapshot = after;
                MbnEvents.RaiseChanges(before, after);
            }
        }
    }
}
