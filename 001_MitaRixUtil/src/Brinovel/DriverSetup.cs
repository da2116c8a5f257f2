/*
 * Reads the machine's SKU string from WMI and declares the DRIVER_VENDOR enumeration. GetSSID
 * queries MS_SystemInformation in root\WMI for a single SMBIOS instance and returns the SystemSKU
 * of the first result.
 */
using System.Management;
using MitaRix.Util;
using System.Windows.Forms;

namespace Brinovel
{
    public static class DriverSetup
    {
        public enum DRIVER_VENDOR
        {
            SOC,
            MSFT,
            CRUS,
            APO,
            AMOUNT
        };
       

        public static string GetSSID()
        {
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\WMI");
            ObjectQuery query = new ObjectQuery("SELECT * FROM MS_SystemInformation Where InstanceName=\"ROOT\\\\mssmbios\\\\0000_0\"");

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            using (ManagementObjectCollection entries = searcher.Get())
            {
                foreach (ManagementObject entry in entries)
                {
                    return entry["SystemSKU"].ToString();
                }
            }

            // Reached only when the query yields no instance.
            return null;
           
        }
    }
}
