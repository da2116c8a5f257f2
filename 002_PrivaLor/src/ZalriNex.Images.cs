using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PrivaLor.Utility;

namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        /// <summary>
        /// Reads the MCC/MNC to carrier map, MccMncMap.csv beside the service: one "mcc,mnc,carrier"
        /// row a line, '#' starts a comment. A PTCRB row may give "**" or "***" as MNC.
        /// </summary>
        private void LoadMccMncMap()
        {
            // The map is emptied first, so a missing or unreadable file leaves it empty rather
            // than holding rows from an earlier load.
            mcc_Mnc_Carriers.Clear();
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, "MccMncMap.csv");
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Only the first three fields are used and extra columns are ignored.
                    // Duplicate mcc/mnc rows are all kept.
                    string[] v = line.Split(',');
                    if (line.TrimStart().StartsWith("#") || v.Length < 3)
                    {
                        continue;
                    }
                    mcc_Mnc_Carriers.Add(new Share.MccMncCarrier() { mcc = v[0].Trim(), mnc = v[1].Trim(), carrier = v[2].Trim() });
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot load the MCC/MNC map " + path + ": " + e.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot load the MCC/MNC map " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Fwi: 00.00.04.03; Fwi_CaPri: 00.00.04.03_002.009_000; CaPri: 002.009_000 or 002.009.000;
        /// Oem: SC7590-82.4.0.5-30013.91.00; Qcn: 12.34. Anything else is Unknown.
        /// </summary>
        private VersionFormat GetVersionFormat(string version)
        {
            // Every pattern is anchored at both ends, so leading or trailing text makes a version
            // Unknown.
            if (string.IsNullOrEmpty(version))
                return VersionFormat.Unknown;
            if (Regex.IsMatch(version, @"^\d+\.\d+\.\d+\.\d+$"))
                return VersionFormat.Fwi;
            if (Regex.IsMatch(version, @"^\d+\.\d+\.\d+\.\d+_\d+\.\d+[._]\d+$"))
                return VersionFormat.Fwi_CaPri;
            // CaPri takes '.' or '_' before its last part. VersionCompare splits on both, so
            // 002.009_000 and 002.009.000 compare equal.
            if (Regex.IsMatch(version, @"^\d+\.\d+[._]\d+$"))
                return VersionFormat.CaPri;
            if (Regex.IsMatch(version, @"^[A-Za-z0-9]+-[\d.]+-[\d.]+$"))
                return VersionFormat.Oem;
            if (Regex.IsMatch(version, @"^\d+\.\d+$"))
                return VersionFormat.Qcn;
            return VersionFormat.Unknown;
        }

        /// <summary>
        /// Reads the module's serial number and IMEI. Values found are kept in the registry
        /// (ModuleSN, ModuleIMEI), from where the check after flashing writes them back into a
        /// module that lost both.
        /// </summary>
        private void GetCurrentSnImei()
        {
            // Takes the first line that is not the echo of the lowercase command, OK, ERROR or
            // blank. An empty reply gives an empty string, not null.
            snInModule = executeATCmd("at*msnrw?", true).Where(s => !s.StartsWith("at") && s != "OK" && s != "ERROR" && s.Trim() != "").FirstOrDefault() ?? string.Empty;
            imeiInModule = executeATCmd("at+cgsn", true).Where(s => !s.StartsWith("at") && s != "OK" && s != "ERROR" && s.Trim() != "").FirstOrDefault() ?? string.Empty;
            Console.WriteLine("snInModule: " + snInModule + ", imeiInModule: " + imeiInModule);
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] snInModule: " + snInModule + ", imeiInModule: " + imeiInModule);
            // An empty reading never overwrites the stored value, so a module that lost its SN or
            // IMEI keeps the last good copy in the registry.
            if (!string.IsNullOrEmpty(snInModule))
                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "ModuleSN", snInModule, RegistryValueKind.String);
            if (!string.IsNullOrEmpty(imeiInModule))
                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "ModuleIMEI", imeiInModule, RegistryValueKind.String);
        }

        /// <summary>
        /// A removal is a crash when the module came back as its QDLoader (RAM dump) port.
        /// </summary>
        private bool GetRamDump()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE manufacturer = \"Jalsanix Wireless Incorporated\""))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        // A null Caption throws here; the catch turns that, like any WMI failure,
                        // into false.
                        if (queryObj.GetPropertyValue("Caption").ToString().StartsWith("Jalsanix Wireless QDLoader Port ("))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] GetRamDump: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// True when this pass wrote the host's EFS files into the module, which takes effect only
        /// after a module reset.
        /// </summary>
        private bool IsEfsDownloaded()
        {
            // All four must hold. An early return leaves efsState IDLE and a failed request leaves
            // efsResult nonzero, so a partial download does not count.
            return efsChecked && efsInHost.Count > 0 && efsState == EfsOperationState.FILE_SYNCED && efsResult == 0;
        }

        /// <summary>
        /// Writes the files under &lt;image folder&gt;\EFS into the module's EFS (same relative paths)
        /// through the DIAG port, once: EFS_Updated in the registry records it.
        /// </summary>
        private void EFSUpdate()
        {
            // State and file list are reset before any exit, so IsEfsDownloaded reads false after
            // an early return.
            efsState = EfsOperationState.IDLE;
            efsInHost.Clear();
            string efsFolder = Path.Combine(detectFolder ?? string.Empty, "EFS");
            if (Directory.Exists(efsFolder))
            {
                efsInHost.AddRange(Directory.GetFiles(efsFolder, "*", SearchOption.AllDirectories));
            }
            // Once EFS_Updated is recorded the files are never sent again, even if they change in
            // the image folder.
            if (efsInHost.Count == 0 || efsUpdated)
            {
                Console.WriteLine("No EFS file to download in the host.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No EFS file to download in the host.");
                efsChecked = true;
                return;
            }

            string dmPort = string.Empty;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE manufacturer = \"Jalsanix Wireless Incorporated\""))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        string caption = queryObj.GetPropertyValue("Caption").ToString();
                        if (caption.StartsWith("Jalsanix Wireless DM Port ("))
                        {
                            // A caption ending "DM Port (COM7)" splits so that [1] is "COM7". When
                            // several DM ports are listed, the last one wins.
                            dmPort = caption.Split('(', ')')[1];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot find the DM port: " + e.Message);
            }

            SerialPort port = new SerialPort();
            // A failed WMI query leaves dmPort empty, which ends here the same way as an absent
            // port.
            if (string.IsNullOrEmpty(dmPort) || !ComPortOpen(dmPort, ref port))
            {
                Console.WriteLine("No DM port. Cannot download EFS.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No DM port. Cannot download EFS.");
                efsChecked = true;
                return;
            }

            efsLogFileName = Path.Combine(Util.LogFolder, "EFS " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt");
            List<string> efsLog = new List<string>();
            efsResult = 0;
            foreach (string file in efsInHost)
            {
                // With efsFolder C:\img\EFS, the file C:\img\EFS\nv\item\x becomes "/nv/item/x"
                // and its folder "/nv/item/". A file directly in EFS gives folder "/", which skips
                // the mkdir.
                string target = file.Substring(efsFolder.Length).Replace('\\', '/');
                string folder = target.Substring(0, target.LastIndexOf('/') + 1);
                byte[] data = File.ReadAllBytes(file);

                // create folder (EFS2 mkdir 9), open (2) write-only|create|truncate, write (5) in
                // 512-byte chunks, close (3), sync (48)
                if (folder.Length > 1)
                    EfsRequest(port, EfsOperationState.FOLDER_CREATING, EfsFrame(9, BitConverter.GetBytes((short)0x1FF), folder.TrimEnd('/')));
                // EfsRequest resets efsResult before each send, so this test sees the outcome of
                // the folder request. A nonzero result skips the rest of the file.
                if (efsResult == 0)
                    EfsRequest(port, EfsOperationState.FILE_OPENING, EfsFrame(2, BitConverter.GetBytes(0x241).Concat(BitConverter.GetBytes(0x1FF)).ToArray(), target));
                efsWriteOffset = 0;
                // efsWriteOffset is not advanced inside this loop. The loop ends only when
                // efsWriteOffset reaches data.Length or efsResult turns nonzero, and a reply
                // reporting no bytes written forces -3 so the loop cannot spin. An empty file
                // sends no write request.
                while (efsResult == 0 && efsWriteOffset < data.Length)
                {
                    // A 1300-byte file goes out as 512, 512 and 276 bytes.
                    int size = Math.Min(512, data.Length - efsWriteOffset);
                    byte[] request = efsFd.Concat(BitConverter.GetBytes(efsWriteOffset)).Concat(data.Skip(efsWriteOffset).Take(size)).ToArray();
                    EfsRequest(port, EfsOperationState.FILE_WRITING, EfsFrame(5, request, null));
                    if (efsBytesWritten <= 0)
                        efsResult = -3;
                }
                if (efsResult == 0)
                    EfsRequest(port, EfsOperationState.FILE_CLOSING, EfsFrame(3, efsFd, null));
                if (efsResult == 0)
                    EfsRequest(port, EfsOperationState.FILE_SYNCING, EfsFrame(48, BitConverter.GetBytes((short)1), "/"));

                efsLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + target + ": " + (efsResult == 0 ? "PASS" : "FAIL " + efsResult));
                // Stops at the first failing file and later files are not tried. EFS_Updated is
                // then not written, so the whole set is sent again on the next pass.
                if (efsResult != 0)
                    break;
            }
            port.Close();
            Util.WriteLog(efsLogFileName, efsLog, false);

            if (efsResult == 0)
            {
                efsUpdated = true;
                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "EFS_Updated", 1, RegistryValueKind.DWord);
            }
            efsChecked = true;
        }

        /// <summary>
        /// One DIAG EFS2 request: subsystem dispatch 0x4B, subsystem 0x13, the command, its
        /// arguments and a NUL-terminated path.
        /// </summary>
        private byte[] EfsFrame(short command, byte[] arguments, string path)
        {
            List<byte> content = new List<byte>() { 0x4B, 0x13 };
            // BitConverter writes the command in host byte order, which is little-endian on x86
            // and x64.
            content.AddRange(BitConverter.GetBytes(command));
            content.AddRange(arguments);
            if (path != null)
            {
                content.AddRange(Encoding.ASCII.GetBytes(path));
                content.Add(0);
            }
            // HDLC: 0x7D and 0x7E inside the frame go out as 0x7D, byte ^ 0x20.
            byte[] frame = Add_X25_CRC(content.ToArray());
            List<byte> escaped = new List<byte>();
            // The final byte of Add_X25_CRC's result is left out of the copy. The 0x7E added after
            // the loop is the only unescaped flag in the frame; a 0x7E inside goes out as 0x7D
            // 0x5E.
            for (int i = 0; i < frame.Length - 1; i++)
            {
                if (frame[i] == 0x7D || frame[i] == 0x7E)
                {
                    escaped.Add(0x7D);
                    escaped.Add((byte)(frame[i] ^ 0x20));
                }
                else
                {
                    escaped.Add(frame[i]);
                }
            }
            escaped.Add(0x7E);
            return escaped.ToArray();
        }

        /// <summary>
        /// Sends one request and waits for port_DataReceived to handle its reply.
        /// </summary>
        private void EfsRequest(SerialPort port, EfsOperationState state, byte[] frame)
        {
            // efsState and efsResult are set before the write, since a reply can arrive as soon as
            // the frame is out.
            efsState = state;
            efsResult = 0;
            port.Write(frame, 0, frame.Length);
            // autoReset is the same event DoATCommand waits on. No reply within 5 seconds sets -7,
            // which the caller treats like any other failure.
            if (!autoReset.WaitOne(5000))
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] EFS request " + state.ToString() + " timeout.");
                efsResult = -7;
            }
        }
    }
}
