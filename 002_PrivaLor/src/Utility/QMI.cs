using System;
using System.Collections.Generic;
using QLib;

namespace PrivaLor.Utility
{
    /// <summary>
    /// The modem over QMI (Qualcomm QLib) instead of AT commands. Used only where useQMI is set.
    /// </summary>
    public static class QMI
    {
        public static eQCWWANError Disconnect(IntPtr handle)
        {
            return (eQCWWANError)QmiDevice.Disconnect(handle);
        }

        public static eQCWWANError SetOperatingMode(string interfaceId, uint mode)
        {
            return (eQCWWANError)QmiDevice.SetOperatingMode(interfaceId, mode);
        }

        public static eQCWWANError GetUSBComposition(IntPtr handle, out string usbcomp)
        {
            return (eQCWWANError)QmiDevice.GetValue(handle, "usbcomp", out usbcomp);
        }

        public static eQCWWANError SetUSBComposition(IntPtr handle, string usbcomp)
        {
            return (eQCWWANError)QmiDevice.SetValue(handle, "usbcomp", usbcomp.PadLeft(8, '0'));
        }

        public static eQCWWANError GetPrefCarrierFw(IntPtr handle, out string version, out string carrier, out string capri)
        {
            uint result = QmiDevice.GetValue(handle, "fw_version", out version);
            result |= QmiDevice.GetValue(handle, "carrier", out carrier);
            result |= QmiDevice.GetValue(handle, "config", out capri);
            // The configuration is "<carrier>_<capri version>".
            capri = capri.Substring(capri.IndexOf('_') + 1);
            return (eQCWWANError)result;
        }

        public static eQCWWANError GetFirmwarePref(string interfaceId, out string version, out string carrier, out string capri)
        {
            IntPtr handle = QmiDevice.Connect(interfaceId);
            uint result = QmiDevice.GetValue(handle, "pref_fw_version", out version);
            result |= QmiDevice.GetValue(handle, "pref_carrier", out carrier);
            result |= QmiDevice.GetValue(handle, "pref_config", out capri);
            capri = capri.Substring(capri.IndexOf('_') + 1);
            QmiDevice.Disconnect(handle);
            return (eQCWWANError)result;
        }

        public static eQCWWANError SetFirmwarePref(string interfaceId, string version, string carrier, string capri)
        {
            IntPtr handle = QmiDevice.Connect(interfaceId);
            uint result = QmiDevice.SetValue(handle, "pref_fw_version", version);
            result |= QmiDevice.SetValue(handle, "pref_carrier", carrier);
            result |= QmiDevice.SetValue(handle, "pref_config", carrier + "_" + capri);
            QmiDevice.Disconnect(handle);
            return (eQCWWANError)result;
        }

        public static eQCWWANError GetOEMPriInfo(IntPtr handle, out string version)
        {
            return (eQCWWANError)QmiDevice.GetValue(handle, "oem_version", out version);
        }

        public static eQCWWANError GetQCNVersion(string interfaceId, out string version)
        {
            IntPtr handle = QmiDevice.Connect(interfaceId);
            uint result = QmiDevice.GetValue(handle, "qcn_version", out version);
            QmiDevice.Disconnect(handle);
            return (eQCWWANError)result;
        }

        public static eQCWWANError GetSku(string interfaceId, out string sku)
        {
            IntPtr handle = QmiDevice.Connect(interfaceId);
            uint result = QmiDevice.GetValue(handle, "sku", out sku);
            QmiDevice.Disconnect(handle);
            return (eQCWWANError)result;
        }

        /// <summary>
        /// The firmware slots and carrier PRIs in the module, read from its image table ("FW" and
        /// "PRI" lines, as at*bimage? gives them).
        /// </summary>
        public static eQCWWANError ListFirmware(string interfaceId, ref List<Util.Fw_slot_info> slots, ref List<Util.Carrier_pri_version> pris)
        {
            IntPtr handle = QmiDevice.Connect(interfaceId);
            string table;
            uint result = QmiDevice.GetValue(handle, "bimage", out table);
            QmiDevice.Disconnect(handle);
            uint active = 0;
            foreach (string line in table.Split('|'))
            {
                string[] tok = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length >= 8 && tok[0] == "FW")
                {
                    Util.Fw_slot_info slot;
                    slot.slot = uint.Parse(tok[1]);
                    slot.status = tok[2];
                    slot.lru = uint.Parse(tok[3]);
                    slot.version = tok[2] == "GOOD" ? tok[7].Split('_')[0] : string.Empty;
                    slot.actived = false;
                    slots.Add(slot);
                }
                else if (tok.Length >= 7 && tok[0] == "Active")
                {
                    active = uint.Parse(tok[6]);
                }
                else if (tok.Length >= 8 && tok[0] == "PRI")
                {
                    Util.Carrier_pri_version pri;
                    pri.carrier_name = tok[7].Split('_')[1];
                    pri.version = tok[7].Split('_')[0];
                    pri.capri_version = tok[6];
                    pris.Add(pri);
                }
            }
            for (int i = 0; i < slots.Count; i++)
            {
                Util.Fw_slot_info slot = slots[i];
                slot.actived = slot.slot == active;
                slots[i] = slot;
            }
            return (eQCWWANError)result;
        }
    }
}
