// Stand-in for the modem's MBIM AT-command device service {2D0C12C9-0E6A-495A-915C-8D174FE5D63C} (the
// IMbnDeviceServicesContext / IMbnDeviceService of mbnapi): each AT command sent is appended to
// $STANDIN_HOME/modem/at.log and answered from the modem state file, in the reply formats of the
// module's firmware; setting commands change the state file. Non-Windows builds only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace MbnApi
{
    internal class AtDeviceServicesContext : IMbnDeviceServicesContext
    {
        internal const string AtServiceId = "{2D0C12C9-0E6A-495A-915C-8D174FE5D63C}";
        private readonly string interfaceId;

        public AtDeviceServicesContext(string interfaceId) { this.interfaceId = interfaceId; }

        /// <summary>
        /// This throws here, whereas mbnapi's context returns the device's list of services.
        /// </summary>
        public Array EnumerateDeviceServices() { throw new NotSupportedException(); }

        public IMbnDeviceService GetDeviceService(string deviceServiceID)
        {
            if (!string.Equals(deviceServiceID, AtServiceId, StringComparison.OrdinalIgnoreCase))
                throw new System.Runtime.InteropServices.COMException("Device service not supported", unchecked((int)0x80070032));
            return AtDeviceService.Get(interfaceId);
        }

        public uint MaxCommandSize { get { return 2048; } }
    }

    internal class AtDeviceService : IMbnDeviceService
    {
        private static readonly Dictionary<string, AtDeviceService> services = new Dictionary<string, AtDeviceService>();
        private static readonly Random random = new Random();
        private readonly string interfaceId;
        private int sessionOpen;

        public static AtDeviceService Get(string interfaceId)
        {
            lock (services)
            {
                AtDeviceService service;
                if (!services.TryGetValue(interfaceId, out service))
                    services[interfaceId] = service = new AtDeviceService(interfaceId);
                return service;
            }
        }

        private AtDeviceService(string interfaceId) { this.interfaceId = interfaceId; }

        public string InterfaceID { get { return interfaceId; } }
        public string DeviceServiceID { get { return AtDeviceServicesContext.AtServiceId; } }
        public int IsCommandSessionOpen { get { return sessionOpen; } }

        public void OpenCommandSession(out uint requestID)
        {
            uint id = requestID = ModemInterface.NextRequestId();
            sessionOpen = 1;
            Complete(s => s.OnOpenCommandSessionComplete(this, 0, id));
        }

        public void CloseCommandSession(out uint requestID)
        {
            uint id = requestID = ModemInterface.NextRequestId();
            sessionOpen = 0;
            Complete(s => s.OnCloseCommandSessionComplete(this, 0, id));
        }

        /// <summary>
        /// The command is the text up to the first zero byte. The answer comes back later through
        /// OnQueryCommandComplete, as the module's AT port answers: the echo, the lines, then OK or
        /// ERROR. With at_ready=0 the module answers "device not ready" (0x80070015).
        /// </summary>
        public void QueryCommand(uint commandID, byte[] deviceServiceData, out uint requestID)
        {
            uint id = requestID = ModemInterface.NextRequestId();
            int end = Array.IndexOf(deviceServiceData, (byte)0);
            string command = Encoding.ASCII.GetString(deviceServiceData, 0, end < 0 ? deviceServiceData.Length : end).Trim();
            ModemState.AppendAtLog(command);
            var state = ModemState.Read();
            if (!ModemState.Present(state) || ModemState.Get(state, "at_ready", "") == "0" || commandID != (uint)DEVICE_COMMAND.RawOutputChannel)
            {
                Complete(s => s.OnQueryCommandComplete(this, commandID, new byte[0], unchecked((int)0x80070015), id));
                return;
            }
            List<string> lines = new List<string>();
            bool ok = Answer(command, state, lines);
            byte[] reply = Encoding.ASCII.GetBytes(command + "\r\r\n" + string.Join("\r\n", lines) + (lines.Count > 0 ? "\r\n" : "") + "\r\n" + (ok ? "OK" : "ERROR") + "\r\n");
            Complete(s => s.OnQueryCommandComplete(this, commandID, reply, 0, id));
        }

        private static void Complete(Action<IMbnDeviceServicesEvents> call)
        {
            // The module takes a moment to answer, on the event thread; the caller is not waited for.
            MbnEvents.deviceServiceEvents.Post(() => Thread.Sleep(20));
            MbnEvents.Raise(MbnEvents.deviceServiceEvents, call);
        }

        private static string Arg(string command)
        {
            return command.Substring(command.IndexOf('=') + 1).Trim().Trim('"');
        }

        /// <summary>Fills the reply lines for one command; false answers ERROR.</summary>
        private static bool Answer(string command, Dictionary<string, string> st, List<string> lines)
        {
            Func<string, string> get = key => ModemState.Get(st, key, "");
            string fw = get("fw_version"), carrier = get("carrier"), config = get("config");
            string c = command.ToLowerInvariant();
            switch (c.Contains("=") ? c.Substring(0, c.IndexOf('=') + 1) : c)
            {
                case "at":
                    return true;
                case "at+cgmm":
                    lines.Add(get("model"));
                    return true;
                case "at+cgsn":
                    lines.Add(get("imei"));
                    return true;
                case "at*bimpref?":
                    // With no preference set, the current image is the preferred one.
                    string prefFw = ModemState.Get(st, "pref_fw_version", fw), prefCarrier = ModemState.Get(st, "pref_carrier", carrier);
                    lines.Add("preferred fw version:    " + prefFw);
                    lines.Add("preferred carrier name:  " + prefCarrier);
                    lines.Add("preferred config name:   " + ModemState.Get(st, "pref_config", config));
                    lines.Add("current fw version:      " + fw);
                    lines.Add("current carrier name:    " + carrier);
                    lines.Add("current config name:     " + config);
                    if (prefCarrier != "AUTO-SIM" && prefFw != fw) lines.Add("fw version mismatch");
                    if (prefCarrier != "AUTO-SIM" && prefCarrier != carrier) lines.Add("carrier name mismatch");
                    return true;
                case "at*bimpref=":
                    ModemState.Write("pref_carrier", Arg(command));
                    if (Arg(command) != carrier && Arg(command) != "AUTO-SIM")
                        lines.Add("Reset required, the carrier changes on the next boot");
                    return true;
                case "at*bsku?":
                    lines.Add("*BSKU: " + get("sku"));
                    return true;
                case "at*bpriid?":
                    lines.Add("PRI Part Number: " + get("sku"));
                    lines.Add("Revision: " + get("oem_version"));
                    return true;
                case "at*ucomp?":
                    if (get("usbcomp") == "")
                        return false;
                    lines.Add("Interface bitmask: " + get("usbcomp") + " (diag,nmea,modem,mbim)");
                    return true;
                case "at*ucomp=":
                    string comp = Arg(command).Split(',').Last();
                    int value;
                    if (!int.TryParse(comp, System.Globalization.NumberStyles.HexNumber, null, out value))
                        return false;
                    ModemState.Write("usbcomp", value.ToString("X8"));
                    return true;
                case "at*mdpver=":
                    ModemState.Write("dpv", Arg(command));
                    return true;
                case "at*mdpver?":
                    lines.Add(get("dpv"));
                    return true;
                case "at*bpcinfo?":
                    lines.Add("State: " + (get("cfun") == "1" ? "Online" : "LPM"));
                    lines.Add("LPM voters - Temp:0, Volt:0, User:" + get("lpm_user") + ", W_DISABLE:0, IMSWITCH:0, BIOS:0, LWM2M:0, OMADM:0, FOTA:0");
                    lines.Add("LPM persistence - None");
                    return true;
                case "at*mpcfccauth?":
                    lines.Add("Lock state: " + get("fcc_locked"));
                    return true;
                case "at*bauth?":
                    // A fresh challenge each time; the stand-in holds no key, so none can be answered.
                    byte[] challenge = new byte[256];
                    lock (random) random.NextBytes(challenge);
                    string b64 = Convert.ToBase64String(challenge);
                    for (int i = 0; i < b64.Length; i += 64)
                        lines.Add(b64.Substring(i, Math.Min(64, b64.Length - i)));
                    return true;
                case "at*bauth=":
                    return false;
                case "at+cfun?":
                    lines.Add("+CFUN: " + get("cfun"));
                    return true;
                case "at+cfun=":
                    ModemState.Write("cfun", Arg(command));
                    return true;
                case "at*iotdisablemode?":
                    lines.Add("IOTDISABLEMODE: " + get("iot_disable_mode"));
                    return true;
                case "at*iotdisablemode=":
                    ModemState.Write("iot_disable_mode", Arg(command));
                    return true;
                case "at*bchktestprof?":
                    if (get("testprof") == "")
                        return false;
                    lines.Add("*BCHKTESTPROF: " + get("testprof"));
                    return true;
                case "at*bdeltestprof=":
                    if (get("testprof") == "")
                        return false;
                    ModemState.Write("testprof", "1");
                    return true;
                case "at*mgetoempriinfo=":
                    lines.Add(get("oempriinfo"));
                    return true;
                case "at*boemprireset?":
                    lines.Add(get("oemprireset"));
                    return true;
                case "at*mresetoempri=":
                    lines.Add(get("mresetoempri"));
                    return true;
                case "at*mtunecodedel=":
                    if (get("tunecode") == "")
                    {
                        lines.Add("No Tunecode Path in Device");
                        return true;
                    }
                    ModemState.Write("tunecode", "");
                    lines.Add("Success Deleted");
                    return true;
                case "at*bimage?":
                    lines.AddRange(get("bimage").Split('|'));
                    return true;
                case "at*bjpfccautoreboot?":
                    lines.Add(get("jpfccautoreboot"));
                    return true;
                case "at*bjpfccautoreboot=":
                    ModemState.Write("jpfccautoreboot", Arg(command));
                    return true;
                case "at*msnrw=":
                    ModemState.Write("serial", Arg(command));
                    return true;
                case "at*msnrw?":
                    lines.Add(get("serial"));
                    return true;
                case "at*mimei=":
                    ModemState.Write("imei", Arg(command));
                    return true;
                case "at*breset":
                    Reboot(st, "mbim");
                    return true;
                case "at*bboothold":
                    Reboot(st, "fastboot");
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The module drops off the bus and comes back: in MBIM mode with the preferred carrier in
        /// force, or held in fastboot (boothold=1, present=0) until a flash or reset brings it back.
        /// </summary>
        private static void Reboot(Dictionary<string, string> st, string mode)
        {
            new Thread(() =>
            {
                Thread.Sleep(300);
                ModemState.Write("present", "0", "mode", mode, "boothold", mode == "fastboot" ? "1" : "0");
                if (mode == "fastboot")
                    return;
                Thread.Sleep(1500);
                string pref = ModemState.Get(st, "pref_carrier", ModemState.Get(st, "carrier", ""));
                ModemState.Write("present", "1", "ready", "INITIALIZED", "carrier", pref == "AUTO-SIM" ? ModemState.Get(st, "carrier", "") : pref);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// These five throw here, whereas in mbnapi each one starts an asynchronous request and
        /// returns its request id.
        /// </summary>
        public void QuerySupportedCommands(out uint requestID) { throw new NotSupportedException(); }
        public void SetCommand(uint commandID, byte[] deviceServiceData, out uint requestID) { throw new NotSupportedException(); }
        public void OpenDataSession(out uint requestID) { throw new NotSupportedException(); }
        public void CloseDataSession(out uint requestID) { throw new NotSupportedException(); }
        public void WriteData(byte[] deviceServiceData, out uint requestID) { throw new NotSupportedException(); }
    }
}
