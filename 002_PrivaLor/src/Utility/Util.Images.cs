using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrivaLor.Utility
{
    /// <summary>
    /// The image files in the detect folder. Each SOP file starts with a 1024-byte text header
    /// (NUL padded) whose first line is "SOPHDR 1" (or "SOPHDR 2" for the new header type), then
    /// key=value lines:
    ///   type=SOP|MCF|OEM|FWI
    ///   carrier=&lt;name&gt;,&lt;fw version&gt;,&lt;capri version&gt;  (SOP, MCF; repeated)
    ///   oem=&lt;sku&gt;,&lt;version&gt;                            (OEM; repeated)
    ///   fwi=&lt;fw version&gt;                                   (FWI; repeated)
    ///   part=fw|pri|oem,&lt;name&gt;,&lt;length&gt;                  (the parts after the header, in order)
    /// The header is what "fastboot flash sop-hdr" sends; the parts are flashed as the device asks.
    /// </summary>
    public static partial class Util
    {
        public const int SOP_HEADER_SIZE = 1024;

        public enum Image_Type
        {
            UNKNOWN_TYPE,
            SOP_TYPE,
            MCF_TYPE,
            OEM_TYPE,
            FWI_TYPE,
        }

        public struct Carrier_pri_version
        {
            public string carrier_name;
            public string version;
            public string capri_version;
        }

        public struct Oem_version
        {
            public string sku;
            public string version;
        }

        public struct Sop_part
        {
            public string kind;
            public string name;
            public int length;
        }

        public struct Image_info
        {
            public string full_filename;
            public Image_Type type;
            public bool new_header_type;
            public List<Carrier_pri_version> carrier_version;
            public List<Oem_version> oem_version;
            public List<string> fwi_version;
            public List<Sop_part> parts;
        }

        public struct Version_in_file
        {
            public string full_filename;
            public bool new_header_type;
            public Image_Type type;
            public Carrier_pri_version carrier_info;
            public uint main_weighted;
            public uint ca_weighted;
        }

        public struct OemVersion_in_file
        {
            public string full_filename;
            public string sku;
            public string version;
            public uint weighted;
        }

        public struct FwiVersion_in_file
        {
            public string full_filename;
            public string version;
            public uint weighted;
        }

        public struct Fw_slot_info
        {
            public uint slot;
            public string status;
            public uint lru;
            public string version;
            public bool actived;
        }

        /// <summary>
        /// PC versus IoT builds, imported statically by ZalriNex.ImageSwitching.cs; the service's own
        /// IsVersionPCIoT and IsSsidPCIoT tell the two apart.
        /// </summary>
        public static class PCIoT
        {
        }

        /// <summary>
        /// Lists the SOP files at the top of the folder. Files without a SOP header are skipped;
        /// a missing folder gives an empty list.
        /// </summary>
        public static List<Image_info> ListAllSOPFiles(string folder)
        {
            List<Image_info> list = new List<Image_info>();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Image folder " + folder + " doesn't exist.");
                return list;
            }
            foreach (string file in Directory.GetFiles(folder))
            {
                try
                {
                    byte[] header = new byte[SOP_HEADER_SIZE];
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        if (stream.Read(header, 0, SOP_HEADER_SIZE) < SOP_HEADER_SIZE)
                        {
                            continue;
                        }
                    }
                    Image_info info;
                    if (ParseSopHeader(file, header, out info))
                    {
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Image file: " + file + ", type: " + info.type.ToString());
                        list.Add(info);
                    }
                }
                catch (Exception e)
                {
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot read " + file + ": " + e.Message);
                }
            }
            return list;
        }

        public static bool ParseSopHeader(string file, byte[] data, out Image_info info)
        {
            info = new Image_info
            {
                full_filename = file,
                type = Image_Type.UNKNOWN_TYPE,
                carrier_version = new List<Carrier_pri_version>(),
                oem_version = new List<Oem_version>(),
                fwi_version = new List<string>(),
                parts = new List<Sop_part>()
            };
            if (data.Length < SOP_HEADER_SIZE)
            {
                return false;
            }
            string text = Encoding.ASCII.GetString(data, 0, SOP_HEADER_SIZE).TrimEnd('\0');
            string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || !lines[0].StartsWith("SOPHDR "))
            {
                return false;
            }
            info.new_header_type = lines[0].Trim() != "SOPHDR 1";
            for (int n = 1; n < lines.Length; n++)
            {
                int eq = lines[n].IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = lines[n].Substring(0, eq).Trim();
                string[] v = lines[n].Substring(eq + 1).Trim().Split(',');
                switch (key)
                {
                    case "type":
                        Image_Type type;
                        if (Enum.TryParse(v[0] + "_TYPE", out type))
                        {
                            info.type = type;
                        }
                        break;
                    case "carrier":
                        info.carrier_version.Add(new Carrier_pri_version { carrier_name = v[0], version = v[1], capri_version = v[2] });
                        break;
                    case "oem":
                        info.oem_version.Add(new Oem_version { sku = v[0], version = v[1] });
                        break;
                    case "fwi":
                        info.fwi_version.Add(v[0]);
                        break;
                    case "part":
                        info.parts.Add(new Sop_part { kind = v[0], name = v[1], length = int.Parse(v[2]) });
                        break;
                }
            }
            return info.type != Image_Type.UNKNOWN_TYPE;
        }
    }
}
