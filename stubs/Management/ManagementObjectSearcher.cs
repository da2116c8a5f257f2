// Stand-in for System.Management's WMI queries (ManagementObjectSearcher, ManagementObjectCollection,
// ManagementObject), which Mono does not implement; PrivaLor.csproj compiles it in off Windows in place of
// the System.Management reference. It answers SELECT * FROM Win32_PnPEntity, with an optional
// WHERE <property> = "<value>", from the modem stand-in's state ($STANDIN_HOME/modem/modem.ini): the
// modem's serial ports as Plug and Play devices, each with its Manufacturer (key manufacturer) and its
// Caption "<description> (<port name>)": the DM port (description dm_port) while present=1 and the
// QDLoader port (description qdloader_port) while qdloader=1. Port names come from stubs/Modem/ModemPorts.cs.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MbnApi;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query, @"^\s*SELECT \* FROM Win32_PnPEntity(?: WHERE (\w+) = ""([^""]*)"")?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new NotSupportedException("The WMI stand-in answers no such query: " + query);
            var state = ModemState.Read();
            var ports = new List<ManagementObject>();
            foreach (string port in new[] { "DM", "QDLoader" })
            {
                string description = ModemState.Get(state, port.ToLowerInvariant() + "_port", "");
                bool listed = port == "DM" ? ModemState.Present(state) : ModemState.Get(state, "qdloader", "") == "1";
                if (listed && description != "")
                    ports.Add(new ManagementObject(ModemState.Get(state, "manufacturer", ""), description + " (" + ModemPorts.Name(port) + ")"));
            }
            return new ManagementObjectCollection(ports.Where(p => !match.Groups[1].Success
                || string.Equals(p.GetPropertyValue(match.Groups[1].Value) as string, match.Groups[2].Value, StringComparison.OrdinalIgnoreCase)));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects) { this.objects = objects.ToList(); }

        public int Count { get { return objects.Count; } }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string manufacturer, string caption)
        {
            properties["Manufacturer"] = manufacturer;
            properties["Caption"] = caption;
        }

        public object GetPropertyValue(string propertyName) { return properties[propertyName]; }
    }
}
