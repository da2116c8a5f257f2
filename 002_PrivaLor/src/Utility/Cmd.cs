using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PrivaLor.Utility
{
    public static class Cmd
    {
        /// <summary>
        /// What the user is told. Each state is one marker file in %ProgramData%\RallaNex that
        /// ZalriNexNotifier turns into a toast.
        /// </summary>
        public enum DownloadState
        {
            START,
            START_DOWNGRADE,
            DOWNLOADING,
            REBOOTING,
            REBOOTED,
            WAITING_FOR_DEVICE,
            FAILED,
            FACTORY_UPDATE_FAILED,
            FACTORY_HAS_UPDATED,
            FACTORY_UPDATE_COMPLETED,
            DEL_TEST_PROFILE,
        }

        private static readonly Dictionary<DownloadState, string> markerFiles = new Dictionary<DownloadState, string>()
        {
            { DownloadState.START, "start.txt" },
            { DownloadState.START_DOWNGRADE, "start_downgrade.txt" },
            { DownloadState.DOWNLOADING, "downloading.txt" },
            { DownloadState.REBOOTING, "end.txt" },
            { DownloadState.REBOOTED, "rebooted.txt" },
            { DownloadState.WAITING_FOR_DEVICE, "no_device.txt" },
            { DownloadState.FAILED, "failed.txt" },
            { DownloadState.FACTORY_UPDATE_FAILED, "factory_update_failed.txt" },
            { DownloadState.FACTORY_HAS_UPDATED, "factory_has_updated.txt" },
            { DownloadState.FACTORY_UPDATE_COMPLETED, "factory_update_completed.txt" },
            { DownloadState.DEL_TEST_PROFILE, "del_test_profile.txt" },
        };

        /// <summary>
        /// Runs a tool and returns its output lines (standard output and error, where fastboot
        /// writes its results; empty lines dropped). A tool still running after five minutes (a
        /// fastboot left "waiting for any device") is left to the caller, with what it printed so far.
        /// </summary>
        public static List<string> executeCmd(string fileName, string arguments)
        {
            List<string> output = new List<string>();
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(fileName, arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        WorkingDirectory = Path.GetDirectoryName(fileName) ?? ""
                    };
                    DataReceivedEventHandler received = (sender, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data))
                        {
                            lock (output) output.Add(e.Data);
                        }
                    };
                    process.OutputDataReceived += received;
                    process.ErrorDataReceived += received;
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if (process.WaitForExit(5 * 60 * 1000))
                    {
                        // Waits for the end of the redirected streams as well.
                        process.WaitForExit();
                    }
                }
                lock (output)
                {
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + Path.GetFileName(fileName) + " " + arguments + " => " + string.Join(" | ", output));
                    return new List<string>(output);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(fileName + " " + arguments + ": " + e.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + fileName + " " + arguments + ": " + e.Message);
            }
            return output;
        }

        public static bool FindProcess(string name)
        {
            return Process.GetProcessesByName(name).Length > 0;
        }

        /// <summary>
        /// Kills every process with this name (not only the ones this service started).
        /// </summary>
        public static void KillProcess(string name)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(3000);
                }
                catch (Exception e)
                {
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] KillProcess " + name + ": " + e.Message);
                }
            }
        }

        public static void AppendAllBytes(string path, byte[] bytes)
        {
            using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Splits each SOP file into its parts in the temp folder: &lt;file&gt;_fw.bin,
        /// &lt;file&gt;_pri_&lt;carrier&gt;.bin and &lt;file&gt;_oem_&lt;sku&gt;.bin (the parts the
        /// header lists, in order after the 1024-byte header). Returns 0 on success.
        /// </summary>
        public static int UnpackSOP(List<string> files)
        {
            Global.fw_count = 0;
            Global.carrier_count = 0;
            Global.oem_count = 0;
            try
            {
                foreach (string file in files)
                {
                    byte[] data = File.ReadAllBytes(file);
                    Util.Image_info info;
                    if (!Util.ParseSopHeader(file, data, out info))
                    {
                        return 1;
                    }
                    int offset = Util.SOP_HEADER_SIZE;
                    foreach (Util.Sop_part part in info.parts)
                    {
                        if (offset + part.length > data.Length)
                        {
                            return 2;
                        }
                        byte[] bytes = new byte[part.length];
                        Array.Copy(data, offset, bytes, 0, part.length);
                        offset += part.length;
                        File.WriteAllBytes(PartPath(file, part.kind, part.name), bytes);
                        if (part.kind == "fw")
                        {
                            Global.fw_count++;
                            Global.sop_fw_ver = part.name;
                        }
                        else if (part.kind == "pri")
                        {
                            Global.carrier_count++;
                        }
                        else if (part.kind == "oem")
                        {
                            Global.oem_count++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] UnpackSOP: " + e.Message);
                return -1;
            }
            return 0;
        }

        private static string PartPath(string file, string kind, string name)
        {
            return Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(file) + "_" + kind + (kind == "fw" ? "" : "_" + name) + ".bin");
        }

        private static string FastbootPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "adb_tool", "fastboot.exe");
        }

        private static bool Succeeded(List<string> output, string what)
        {
            foreach (string s in output)
            {
                if (s.Contains("FAILED") || s.Contains("waiting for any device"))
                {
                    Console.WriteLine(what + " fail: " + s);
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + what + " fail: " + s);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The device named the firmware slot (for example "slot_2") for the file's firmware part:
        /// flash it there.
        /// </summary>
        public static bool handle_slot(string slot, string file)
        {
            string fw = PartPath(file, "fw", "");
            if (!File.Exists(fw))
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No firmware part in " + file);
                return false;
            }
            string arg = "flash " + slot + " " + fw;
            return Succeeded(executeCmd(FastbootPath(), arg), "fastboot " + arg);
        }

        /// <summary>
        /// The device asks for the carrier PRI named after "capri_c:": it is added to all_pri.bin,
        /// which flash_capri sends once every header has been handled.
        /// </summary>
        public static bool handle_capri(string request, string file)
        {
            return AppendPri(request, "capri_c:", "pri", file);
        }

        /// <summary>
        /// The device asks for the OEM PRI of the SKU named after "mcf_c:": it is added to
        /// all_pri.bin as well.
        /// </summary>
        public static bool handle_oempri(string request, string file)
        {
            return AppendPri(request, "mcf_c:", "oem", file);
        }

        private static bool AppendPri(string request, string prefix, string kind, string file)
        {
            string name = request.Substring(request.IndexOf(prefix) + prefix.Length);
            string part = PartPath(file, kind, name);
            if (!File.Exists(part))
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No " + kind + " part " + name + " in " + file);
                return false;
            }
            AppendAllBytes(Path.Combine(Path.GetTempPath(), "all_pri.bin"), File.ReadAllBytes(part));
            return true;
        }

        public static bool flash_capri(string allPri)
        {
            string arg = "flash capri " + allPri;
            return Succeeded(executeCmd(FastbootPath(), arg), "fastboot " + arg);
        }

        /// <summary>
        /// Writes the state's marker (the given lines as its content) into %ProgramData%\RallaNex.
        /// The notifier watches that folder for security changes only, so the marker is then
        /// opened to every user: that change raises its event, and lets the notifier, running as
        /// the user, delete the marker after its toast.
        /// </summary>
        public static void NotifyToast(DownloadState state, List<string> lines = null)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) ?? "", "RallaNex");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, markerFiles[state]);
                File.WriteAllLines(path, lines ?? new List<string>());
                try
                {
                    FileSecurity security = File.GetAccessControl(path);
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(path, security);
                }
                catch (Exception e)
                {
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot set the security of " + path + ": " + e.Message);
                }
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] NotifyToast: " + state.ToString() + " => " + path);
            }
            catch (Exception e)
            {
                Console.WriteLine("NotifyToast " + state.ToString() + ": " + e.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] NotifyToast " + state.ToString() + ": " + e.Message);
            }
        }
    }
}
