// Stands in for Microsoft.Dism (ManagedDism) DismApi, DismSession, DismDriverPackage and DismLogLevel:
// the online image's third-party driver packages are the oemNN.inf files of the stand-in driver store,
// $STANDIN_HOME/driverstore (default: <temp>/standin/driverstore), each described by its [Version]
// section. The store copy FileRepository/oemNN/<original name>.inf, written by the setupapi.dll
// stand-in when it stages a package, gives the original file name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Dism
{
    public enum DismLogLevel
    {
        LogErrors = 0,
        LogErrorsWarnings = 1,
        LogErrorsWarningsInfo = 2
    }

    public sealed class DismSession : IDisposable
    {
        internal string StoreDir { get; }

        internal DismSession(string storeDir)
        {
            StoreDir = storeDir;
        }

        /// <summary>
        /// This is empty here, whereas ManagedDism's Dispose closes the session.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DismDriverPackage
    {
        public string OriginalFileName { get; internal set; }
        public string ProviderName { get; internal set; }
        public string PublishedName { get; internal set; }
        public Version Version { get; internal set; }
        public string ClassGuid { get; internal set; }
        public string ClassName { get; internal set; }
    }

    public static class DismApi
    {
        /// <summary>
        /// This is empty here. In ManagedDism, Initialize must run before any other DismApi call.
        /// </summary>
        public static void Initialize(DismLogLevel logLevel)
        {
        }

        public static void Shutdown()
        {
        }

        public static DismSession OpenOnlineSession()
        {
            string home = Environment.GetEnvironmentVariable("STANDIN_HOME");
            if (string.IsNullOrEmpty(home))
            {
                home = Path.Combine(Path.GetTempPath(), "standin");
            }
            return new DismSession(Path.Combine(home, "driverstore"));
        }

        /// <summary>
        /// allDrivers is ignored, so only oem*.inf packages come back. ManagedDism with true also
        /// lists inbox drivers.
        /// </summary>
        public static List<DismDriverPackage> GetDrivers(DismSession session, bool allDrivers)
        {
            var drivers = new List<DismDriverPackage>();
            if (!Directory.Exists(session.StoreDir))
            {
                return drivers;
            }
            foreach (string inf in Directory.GetFiles(session.StoreDir, "oem*.inf").OrderBy(f => f))
            {
                string published = Path.GetFileName(inf);
                Dictionary<string, string> version = ReadSection(inf, "Version");
                Dictionary<string, string> strings = ReadSection(inf, "Strings");
                string repo = Path.Combine(session.StoreDir, "FileRepository", Path.GetFileNameWithoutExtension(inf));
                string original = Directory.Exists(repo) ? Directory.GetFiles(repo, "*.inf").FirstOrDefault() : null;
                // DriverVer = mm/dd/yyyy,w.x.y.z
                string driverVer = Get(version, strings, "DriverVer");
                Version ver;
                Version.TryParse(driverVer.Split(',').Last().Trim(), out ver);
                drivers.Add(new DismDriverPackage
                {
                    OriginalFileName = original ?? inf,
                    ProviderName = Get(version, strings, "Provider"),
                    PublishedName = published,
                    Version = ver ?? new Version(0, 0, 0, 0),
                    ClassGuid = Get(version, strings, "ClassGuid"),
                    ClassName = Get(version, strings, "Class")
                });
            }
            return drivers;
        }

        // A value of the section with %token% replaced from [Strings], as DISM reports it.
        static string Get(Dictionary<string, string> section, Dictionary<string, string> strings, string key)
        {
            string value;
            if (!section.TryGetValue(key, out value))
            {
                return "";
            }
            return Regex.Replace(value, "%([^%]+)%", m => strings.TryGetValue(m.Groups[1].Value, out string s) ? s : m.Value);
        }

        static Dictionary<string, string> ReadSection(string inf, string name)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(inf))
            {
                string line = raw.Split(';')[0].Trim();
                if (line.StartsWith("["))
                {
                    inSection = line.Equals("[" + name + "]", StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
                }
            }
            return values;
        }
    }
}
