using System.Collections.Generic;

namespace PrivaLor
{
    /// <summary>
    /// Host tables keyed by the system SKU id (SSID) of the machine: the supported hosts, the PCIoT
    /// ones, the ones whose IoT mode is switched off, and the SKU value of the OEM PRI each takes.
    /// </summary>
    public static class SsidSetting
    {
        public static readonly string[] SSIDs = { "0C1A", "0C1B", "0C2D", "0C2E", "0D40" };

        public static readonly string[] SSID_PCIOT = { "0D40" };

        public static readonly string[] SSID_BLACK_LISTS = { "0C2E" };

        public static readonly Dictionary<string, string> SSID_OEM_DPV = new Dictionary<string, string>
        {
            { "0C1A", "4131001" },
            { "0C1B", "4131001" },
            { "0C2D", "4131002" },
            { "0C2E", "4131002" },
            { "0D40", "4131050" },
        };
    }
}
