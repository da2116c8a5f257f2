// Stand-in for Qualcomm's QLib (QMI over the modem's control channel), which is not served.
// ZalriNex reaches it where useQMI is set, which its code never does, and through SetRmnetToMbim
// when a network interface named RmNet shows the module in RmNet mode. It answers from the
// modem stand-in's state file, $STANDIN_HOME/modem/modem.ini (key=value lines, see
// stubs/Modem), and writes settings back there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QLib
{
    public enum MBIM_DEVICE_OPERATING_MODES : uint
    {
        ONLINE = 0,
        LOW_POWER = 1,
        FACTORY_TEST = 2,
        OFFLINE = 3,
        RESET = 4,
        SHUTTING_DOWN = 5,
        PERSISTENT_LOW_POWER = 6,
    }

    public static class QmiDevice
    {
        const uint NONE = 0, GENERAL = 1, NO_DEVICE = 7;
        static readonly object gate = new object();

        static string StateFile
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("STANDIN_HOME");
                if (string.IsNullOrEmpty(home)) home = Path.Combine(Path.GetTempPath(), "standin");
                return Path.Combine(home, "modem", "modem.ini");
            }
        }

        static List<string> Lines()
        {
            return File.Exists(StateFile) ? File.ReadAllLines(StateFile).ToList() : new List<string>();
        }

        static string Get(List<string> lines, string key)
        {
            string line = lines.FirstOrDefault(l => l.StartsWith(key + "="));
            return line == null ? null : line.Substring(key.Length + 1);
        }

        static void Write(List<string> lines)
        {
            File.WriteAllLines(StateFile + ".tmp", lines);
            if (File.Exists(StateFile)) File.Delete(StateFile);
            File.Move(StateFile + ".tmp", StateFile);
        }

        static void Set(List<string> lines, string key, string value)
        {
            int i = lines.FindIndex(l => l.StartsWith(key + "="));
            if (i < 0) lines.Add(key + "=" + value); else lines[i] = key + "=" + value;
        }

        /// <summary>A handle is 1 when the modem is present, else zero.</summary>
        public static IntPtr Connect(string interfaceId)
        {
            lock (gate) return Get(Lines(), "present") == "1" ? new IntPtr(1) : IntPtr.Zero;
        }

        public static uint Disconnect(IntPtr handle)
        {
            return handle == IntPtr.Zero ? NO_DEVICE : NONE;
        }

        public static uint GetValue(IntPtr handle, string key, out string value)
        {
            value = string.Empty;
            if (handle == IntPtr.Zero) return NO_DEVICE;
            lock (gate)
            {
                string v = Get(Lines(), key);
                if (v == null) return GENERAL;
                value = v;
                return NONE;
            }
        }

        public static uint SetValue(IntPtr handle, string key, string value)
        {
            if (handle == IntPtr.Zero) return NO_DEVICE;
            lock (gate)
            {
                var lines = Lines();
                Set(lines, key, value);
                Write(lines);
                return NONE;
            }
        }

        /// <summary>RESET restarts the modem: it leaves (present=0) and comes back ready.</summary>
        public static uint SetOperatingMode(string interfaceId, uint mode)
        {
            lock (gate)
            {
                var lines = Lines();
                if (Get(lines, "present") != "1") return NO_DEVICE;
                if (mode == (uint)MBIM_DEVICE_OPERATING_MODES.RESET)
                {
                    Set(lines, "present", "0");
                    Write(lines);
                    System.Threading.Thread.Sleep(1000);
                    Set(lines, "present", "1");
                    Set(lines, "ready", "INITIALIZED");
                }
                else
                {
                    Set(lines, "cfun", mode == (uint)MBIM_DEVICE_OPERATING_MODES.ONLINE ? "1" : "4");
                }
                Write(lines);
                return NONE;
            }
        }
    }
}
