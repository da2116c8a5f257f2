using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using PrivaLor.Utility;
using System.Security.AccessControl;
using System.Timers;

namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        private void runFastbootFlashByNewProcess(List<string> files)
        {
            string fastbootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "adb_tool", "fastboot.exe");
            // Gives the modem time to come up in fastboot mode before the first device query.
            Thread.Sleep(10000);
            List<string> output = Cmd.executeCmd(fastbootPath, "devices");
            int cnt = 0;
            // Polls once a second, in addition to the first query above. A device that never shows
            // up is given up on after 11 more attempts, about 11 seconds.
            while (output.Count == 0)
            {
                output = Cmd.executeCmd(fastbootPath, "devices");
                if (output.Count > 0)
                {
                    foreach (string i in output)
                    {
                        Console.WriteLine("Got fastboot devices: " + i);
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Got fastboot devices: " + i);
                    }
                    break;
                }
                if (cnt >= 10)
                {
                    Console.WriteLine("Cannot get any fastboot devices. Cancel image switching session.");
                    Console.WriteLine("Notify user the image switching is cancelled.");
                    Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot get any fastboot devices. Cancel image switching session.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user the image switching is cancelled.");
                    Util.WriteLog("===================================== END =====================================" + Environment.NewLine);
                    
                    Cmd.NotifyToast(Cmd.DownloadState.WAITING_FOR_DEVICE);
                    eventLog1.WriteEntry("Cannot get any fastboot devices. Cancel image switching session.", EventLogEntryType.Error, 9001);
                    // Only factory mode writes a result file. Line 0 of factoryModeLog acts as the
                    // overall status and is overwritten with FAIL, while the detailed line is
                    // appended.
                    if (fwUpdate.CompareTo(FACTORY) == 0)
                    {
                        factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FLASH FAIL");
                        factoryModeLog[0] = "FAIL";
                        if (canWriteFactoryModeLog)
                        {
                            Util.WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                        }
                    }
                    
                    // Resets the state so that a later trigger can start a new session.
                    switchState = SwitchState.None;
                    return;
                }
                else
                { 
                    cnt = cnt + 1;
                    Thread.Sleep(1000);
                }
            }

            // Set only once a device is seen, so a session that times out never reports Switching.
            switchState = SwitchState.Switching;
            Cmd.NotifyToast(Cmd.DownloadState.DOWNLOADING, new List<string> { modelNameInModule });

            // GetTempFileName creates an empty file, and the key bytes are appended to it. The
            // file must be deleted on every path, which the failure branches below do.
            string authKeyFile = Path.GetTempFileName();
            Cmd.AppendAllBytes(authKeyFile, Loader.Auth_key);
            Console.WriteLine("Auth Key: " + authKeyFile);
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Auth Key: " + authKeyFile);
            // The file was already created by GetTempFileName, so this check is only false if
            // something removed it in the meantime.
            if (!File.Exists(authKeyFile))
            {
                Console.WriteLine("Launch FLASH key fail.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Launch FLASH key fail.");
                return;
            }

            // Unlocks the device with the generated key file before any flashing; every later step
            // assumes this has succeeded. Any output line containing "FAILED" aborts the session
            // and reboots the device.
            string arg = "flash frp-unlock " + authKeyFile;
            output = Cmd.executeCmd(fastbootPath, arg);
            foreach (string s in output)
            {
                if (s.Contains("FAILED"))
                {
                    Console.WriteLine("flash frp-unlock fail.");
                    Console.WriteLine("Notify user the image switching is cancelled and device will be rebooted.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] flash frp-unlock fail.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user the image switching is cancelled and device will be rebooted.");
                    eventLog1.WriteEntry("Flash frp-unlock fail.", EventLogEntryType.Error, 9001);
                    switchState = SwitchState.None;
                    File.Delete(authKeyFile);
                    RemoveAllTempFile();
                    if (fwUpdate.CompareTo(FACTORY) == 0)
                    {
                        Cmd.NotifyToast(Cmd.DownloadState.FACTORY_UPDATE_FAILED);
                        factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FLASH FAIL");
                        factoryModeLog[0] = "FAIL";
                        if (canWriteFactoryModeLog)
                        {
                            Util.WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                        }
                    }
                    else
                    {
                        Cmd.NotifyToast(Cmd.DownloadState.FAILED);
                    }
                    
                    Cmd.executeCmd(fastbootPath, "reboot");
                    return;
                }
                else if (s.Contains("waiting for any device"))
                {
                    Console.WriteLine("Maybe the device is removed. Cannot find any fastboot devices.");
                    Console.WriteLine("Notify user the image switching is cancelled.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Maybe the device is removed. Cannot find any fastboot devices.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user the image switching is cancelled.");
                    eventLog1.WriteEntry("Maybe the device is removed. Cannot find any fastboot devices.", EventLogEntryType.Error, 9001);
                    switchState = SwitchState.None;
                    File.Delete(authKeyFile);
                    RemoveAllTempFile();

                    Cmd.NotifyToast(Cmd.DownloadState.WAITING_FOR_DEVICE);
                    // Kills every process named fastboot, not just the one started by this
                    // session.
                    Cmd.KillProcess("fastboot");
                    if (fwUpdate.CompareTo(FACTORY) == 0)
                    {
                        factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FLASH FAIL");
                        factoryModeLog[0] = "FAIL";
                        if (canWriteFactoryModeLog)
                        {
                            Util.WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                        }
                    }
                    
                    return;
                }
            }
            // A short pause between fastboot commands so the device can settle before the next
            // request.
            Thread.Sleep(1000);
            arg = "flashing unlock";
            output = Cmd.executeCmd(fastbootPath, arg);
            foreach (string s in output)
            {
                if (s.Contains("FAILED"))
                {
                    Console.WriteLine("fastboot flashing unlock fail.");
                    Console.WriteLine("Notify user the image switching is cancelled and device will be rebooted.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] fastboot flashing unlock fail.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user the image switching is cancelled and device will be rebooted.");
                    eventLog1.WriteEntry("Fastboot flashing unlock fail.", EventLogEntryType.Error, 9001);
                    switchState = SwitchState.None;
                    File.Delete(authKeyFile);
                    RemoveAllTempFile();
                    if (fwUpdate.CompareTo(FACTORY) == 0)
                    {
                        Cmd.NotifyToast(Cmd.DownloadState.FACTORY_UPDATE_FAILED);
                        factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FLASH FAIL");
                        factoryModeLog[0] = "FAIL";
                        if (canWriteFactoryModeLog)
                        {
                            Util.WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                        }
                    }
                    else
                    {
                        Cmd.NotifyToast(Cmd.DownloadState.FAILED);
                    }

                    Cmd.executeCmd(fastbootPath, "reboot");
                    return;
                }
                else if (s.Contains("waiting for any device"))
                {
                    Console.WriteLine("Maybe the device is removed. Cannot find any fastboot devices.");
                    Console.WriteLine("Notify user the image switching is cancelled.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Maybe the device is removed. Cannot find any fastboot devices.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user the image switching is cancelled.");
                    eventLog1.WriteEntry("Maybe the device is removed. Cannot find any fastboot devices.", EventLogEntryType.Error, 9001);
                    switchState = SwitchState.None;
                    File.Delete(authKeyFile);
                    RemoveAllTempFile();
                    
                    Cmd.NotifyToast(Cmd.DownloadState.WAITING_FOR_DEVICE);
                    Cmd.KillProcess("fastboot");
                    if (fwUpdate.CompareTo(FACTORY) == 0)
                    {
                        factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FLASH FAIL");
                        factoryModeLog[0] = "FAIL";
                        if (canWriteFactoryModeLog)
                        {
                            Util.WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                        }
                    }
                    return;
                }
            }
            Thread.Sleep(1000);

            // Only the first 1024 bytes of each input file are sent to the device as the sop-hdr
            // image. The device's reply decides which slot, carrier or configuration handler
            // processes the rest of the file.
            byte[] sopHeader = new byte[Util.SOP_HEADER_SIZE];
            string tmpfolder = Path.GetTempPath();
            // Removes sop-hdr.img and all_pri.bin left over from an earlier run. sop-hdr.img is
            // appended to rather than overwritten, so a stale copy would prepend old bytes to the
            // header.
            if (File.Exists(Path.Combine(tmpfolder, "sop-hdr.img")))
            {
                File.Delete(Path.Combine(tmpfolder, "sop-hdr.img"));
            }
            if (File.Exists(Path.Combine(tmpfolder, "all_pri.bin")))
            {
                File.Delete(Path.Combine(tmpfolder, "all_pri.bin"));
            }

            foreach (string file in files)
            {
                if (File.Exists(file))
                {
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        // A file shorter than 1024 bytes ends the whole session, not just this
                        // file: as on a FAILED reply, switchState is reset, the auth key file
                        // deleted, the user told and the device rebooted.
                        if (stream.Read(sopHeader, 0, Util.SOP_HEADER_SIZE) < Util.SOP_HEADER_SIZE)
                        {
                            Console.WriteLine("Not supported file format.");
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Not supported file format.");
                            switchState = SwitchState.None;
                            File.Delete(authKeyFile);
                            RemoveAllTempFile();
                            Cmd.NotifyToast(fwUpdate.CompareTo(FACTORY) == 0 ? Cmd.DownloadState.FACTORY_UPDATE_FAILED : Cmd.DownloadState.FAILED);
                            Cmd.executeCmd(fastbootPath, "reboot");
                            return;
                        }
                        // Appends one header to sop-hdr.img, which is deleted after each file. It
                        // therefore never holds more than one 1024-byte header at a time.
                        Cmd.AppendAllBytes(Path.Combine(tmpfolder, "sop-hdr.img"), sopHeader);
                    }
                    String flashSopHdr = "flash sop-hdr " + Path.Combine(tmpfolder, "sop-hdr.img");
                    output = Cmd.executeCmd(fastbootPath, flashSopHdr);
                    foreach (string s in output)
                    {
                        // Each handler reads the second space-separated token of the line, so the
                        // reply must contain a space. Lines that are handled skip the FAILED check
                        // below.
                        if (s.Contains("slot_"))
                        {
                            // When a handler returns false, the session ends without a toast, a
                            // factory log entry or a reboot. Only switchState and the temporary
                            // files are reset.
                            if (!Cmd.handle_slot(s.Split(' ')[1], file))
                            {
                                switchState = SwitchState.None;
                                File.Delete(authKeyFile);
                                RemoveAllTempFile();
                                return;
                            }
                            continue;
                        }
                        if (s.Contains("capri_c:"))
                        {
                            if (!Cmd.handle_capri(s.Split(' ')[1], file))
                            {
                                switchState = SwitchState.None;
                                File.Delete(authKeyFile);
                                RemoveAllTempFile();
                                return;
                            }
                            continue;
                        }
                        if (s.Contains("mcf_c:"))
                        {
                            if (!Cmd.handle_oempri(s.Split(' ')[1], file))
                            {
                                switchState = SwitchState.None;
                                File.Delete(authKeyFile);
                                RemoveAllTempFile();
                                return;
                            }
                            continue;
                        }
                        if (s.Contains("FAILED"))
                        {
                            Console.WriteLine(flashSopHdr + " fail.");
                            Console.WriteLine("Notify user the image switching is cancelled and device will be rebooted.");
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + flashSopHdr + " fail.");
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user the image switching is cancelled and device will be rebooted.");
                            eventLog1.WriteEntry(flashSopHdr + " fail.", EventLogEntryType.Error, 9001);
                            switchState = SwitchState.None;
                            
                            File.Delete(Path.Combine(tmpfolder, "sop-hdr.img"));
                            File.Delete(authKeyFile);
                            RemoveAllTempFile();
                            if (fwUpdate.CompareTo(FACTORY) == 0)
                            {
                                Cmd.NotifyToast(Cmd.DownloadState.FACTORY_UPDATE_FAILED);
                                factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FLASH FAIL");
                                factoryModeLog[0] = "FAIL";
                                if (canWriteFactoryModeLog)
                                {
                                    Util.WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                                }
                            }
                            else
                            {
                                Cmd.NotifyToast(Cmd.DownloadState.FAILED);
                            } 

                            Cmd.executeCmd(fastbootPath, "reboot");
                            return;
                        }
                    }
                    // Deleted here so the next file's header starts from an empty file. Otherwise
                    // the append above would grow it past 1024 bytes.
                    File.Delete(Path.Combine(tmpfolder, "sop-hdr.img"));
                    Thread.Sleep(1000);
                }
            }
            // all_pri.bin is only flashed if the per-file handlers produced it. It is flashed
            // once, after every header has been sent.
            if (File.Exists(Path.Combine(tmpfolder, "all_pri.bin")))
            {
                // On failure this resets switchState, deletes the auth key file and the other
                // temporary files, tells the user and reboots the device.
                if (!Cmd.flash_capri(Path.Combine(tmpfolder, "all_pri.bin")))
                {
                    File.Delete(Path.Combine(tmpfolder, "all_pri.bin"));
                    switchState = SwitchState.None;
                    File.Delete(authKeyFile);
                    RemoveAllTempFile();
                    Cmd.NotifyToast(fwUpdate.CompareTo(FACTORY) == 0 ? Cmd.DownloadState.FACTORY_UPDATE_FAILED : Cmd.DownloadState.FAILED);
                    Cmd.executeCmd(fastbootPath, "reboot");
                    return;
                }
                File.Delete(Path.Combine(tmpfolder, "all_pri.bin"));
            }

            // Sets the boot flag only after every image has been flashed, and before the final
            // reboot.
            arg = "oem boot-flag 9";
            output = Cmd.executeCmd(fastbootPath, arg);
            foreach (string s in output)
            {
                Console.WriteLine("fastboot output: " + s);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + "fastboot output: " + s);
                if (s.Contains("FAILED"))
                {
                    Console.WriteLine("fastboot oem boot-flag 9 fail.");
                    Console.WriteLine("Notify user the image switching is cancelled and device will be rebooted.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] fastboot oem boot-flag 9 fail.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user the image switching is cancelled and device will be rebooted.");
                    eventLog1.WriteEntry("Fastboot oem boot-flag 9 fail.", EventLogEntryType.Error, 9001);
                    switchState = SwitchState.None;
                    File.Delete(authKeyFile);
                    RemoveAllTempFile();

                    if (fwUpdate.CompareTo(FACTORY) == 0)
                    {
                        Cmd.NotifyToast(Cmd.DownloadState.FACTORY_UPDATE_FAILED);
                        factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FLASH FAIL");
                        factoryModeLog[0] = "FAIL";
                        if (canWriteFactoryModeLog)
                        {
                            Util.WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                        }
                    }
                    else
                    {
                        Cmd.NotifyToast(Cmd.DownloadState.FAILED);
                    }

                    Cmd.executeCmd(fastbootPath, "reboot");
                    return;
                }
                else if (s.Contains("waiting for any device"))
                {
                    Console.WriteLine("Maybe the device is removed. Cannot find any fastboot devices.");
                    Console.WriteLine("Notify user the image switching is cancelled.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Maybe the device is removed. Cannot find any fastboot devices.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user the image switching is cancelled.");
                    eventLog1.WriteEntry("Maybe the device is removed. Cannot find any fastboot devices.", EventLogEntryType.Error, 9001);
                    switchState = SwitchState.None;
                    File.Delete(authKeyFile);
                    RemoveAllTempFile();

                    Cmd.NotifyToast(Cmd.DownloadState.WAITING_FOR_DEVICE);
                    Cmd.KillProcess("fastboot");
                    if (fwUpdate.CompareTo(FACTORY) == 0)
                    {
                        factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FLASH FAIL");
                        factoryModeLog[0] = "FAIL";
                        if (canWriteFactoryModeLog)
                        {
                            Util.WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                        }
                    }

                    return;
                }
            }
            Thread.Sleep(1000);

            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user device rebooting.");
            Cmd.NotifyToast(Cmd.DownloadState.REBOOTING);
            switchState = SwitchState.Rebooting;
            // Cleared here because a successful switch ends in its own reboot.
            needToRebootForLocSensor = false;
            // Temporary files are removed after the reboot command, so the key file stays on disk
            // while fastboot is still running.
            Cmd.executeCmd(fastbootPath, "reboot");
            File.Delete(authKeyFile);
            RemoveAllTempFile();
        }
        /// <summary>
        /// Deletes misc.mbn, firehose.log and every .bin file in the temp folder of the account the
        /// service runs under. This includes all_pri.bin and any unrelated .bin file found there.
        /// </summary>
        private void RemoveAllTempFile()
        {
            DirectoryInfo dir = new DirectoryInfo(Path.GetTempPath());
            foreach (FileInfo file in dir.GetFiles())
            {
                if (file.Name == "misc.mbn")
                {
                    file.Delete();
                }
                else if (file.Name == "firehose.log")
                {
                    file.Delete();
                }
                else if (file.Extension == ".bin")
                {
                    file.Delete();
                }
            }
        }
        /// <summary>
        /// Returns the value from the first key path that exists, even if that key does not hold
        /// the value (GetValue then returns null). Later paths are not tried in that case. Returns
        /// null if no path exists or on any exception.
        /// </summary>
        private object GetRegistryKeyValue(RegistryHive hKey, List<string> keyPaths, string name)
        {
            try
            {
                // Uses the native registry view, so a 32-bit build on 64-bit Windows still reads
                // the 64-bit hive. The base key opened here is not disposed.
                RegistryKey localMachine = RegistryKey.OpenBaseKey(hKey, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                foreach (string keyPath in keyPaths)
                {
                    // A null path or name becomes the empty string; an empty name refers to the
                    // key's default value.
                    using (var key = localMachine.OpenSubKey(keyPath ?? ""))
                    if (key != null)
                    {
                        return key.GetValue(name ?? "");
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.StackTrace);
                return null;
            }
        }
        /// <summary>
        /// Writes the value to the first key path that exists and stops there. Returns false if
        /// none exists or if the write throws. Write access and full control are required.
        /// </summary>
        private bool SetRegistryKeyValue(RegistryHive hKey, List<string> keyPaths, string name, object value, RegistryValueKind kind) 
        {
            try
            {
                RegistryKey localMachine = RegistryKey.OpenBaseKey(hKey, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                foreach (string keyPath in keyPaths)
                {
                    using (var key = localMachine.OpenSubKey(keyPath ?? "", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl))
                    if (key != null)
                    {
                        key.SetValue(name ?? "", value, kind);
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.StackTrace);
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Deletes the value under the first key path that exists. DeleteValue throws when the
        /// value is missing, so that case is caught and returns false.
        /// </summary>
        private bool DelRegistryKeyValue(RegistryHive hKey, List<string> keyPaths, string name)
        {
            try
            {
                RegistryKey localMachine = RegistryKey.OpenBaseKey(hKey, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                foreach (string keyPath in keyPaths)
                {
                    using (var key = localMachine.OpenSubKey(keyPath ?? "", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl))
                    if (key != null)
                    {
                        key.DeleteValue(name ?? "");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.StackTrace);
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Returns the stored value if it already has type T, or converts it when possible.
        /// Otherwise the default is written back and returned. Example: a DWORD 5 read as int
        /// returns 5, and a string "5" is converted to 5.
        /// </summary>
        private T GetRegistryValueOrDefault<T>(RegistryHive hKey, List<string> keyPaths, string name, T defaultValue, RegistryValueKind kind)
        {
            object v = GetRegistryKeyValue(hKey, keyPaths, name);
            if (v is T)
            {
                T result = (T)v;
                Console.WriteLine(string.Format("{0}: {1}", name, result));
                Util.WriteLog(string.Format("[{0:yyyy-MM-dd HH:mm:ss:fff}] {1}: {2}", DateTime.Now, name, result));
                return result;
            }
            try
            {
                // A failed conversion is swallowed on purpose and falls through to rewriting the
                // default.
                if (v != null)
                    return (T)Convert.ChangeType(v, typeof(T));
            }
            catch
            {
            }
            Console.WriteLine(string.Format("Registry '{0}' not found or invalid. Creating with default: {1}", name, defaultValue));
            Util.WriteLog(string.Format("[{0:yyyy-MM-dd HH:mm:ss:fff}] Registry '{1}' not found or invalid. Creating with default: {2}", DateTime.Now, name, defaultValue));
            // The write result is ignored; the default is returned even if no key path exists.
            SetRegistryKeyValue(hKey, keyPaths, name, defaultValue, kind);
            return defaultValue;
        }
        /// <summary>
        /// Arms the location sensor check only on a fully set-up Windows image with FWUpdate set to
        /// auto. Every other case returns without touching the timer.
        /// </summary>
        private void CheckLocationSensor()
        {
            object imageState = GetRegistryKeyValue(RegistryHive.LocalMachine, imageStateKeyPath, "ImageState");
            object fwUpdate = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "FWUpdate");

            if (imageState == null)
            {
                Console.WriteLine("Cannot get \"ImageState\" registry key, Don't do CheckLocationSensor.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot get \"ImageState\" registry key, Don't do CheckLocationSensor.");
                return;
            }

            // The cast throws if ImageState is not a string value.
            if (((string)imageState).CompareTo("IMAGE_STATE_COMPLETE") != 0)
            {
                Console.WriteLine("\"ImageState\" is not IMAGE_STATE_COMPLETE, Don't do CheckLocationSensor.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] \"ImageState\" is not IMAGE_STATE_COMPLETE, Don't do CheckLocationSensor.");
                return;
            }

            if (fwUpdate == null)
            {
                Console.WriteLine("Cannot get \"FWUpdate\" registry key, Don't do CheckLocationSensor.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot get \"FWUpdate\" registry key, Don't do CheckLocationSensor.");
                return;
            }

            // Stores FWUpdate in the field that the flash routine checks for factory mode. This
            // happens before the auto check, so the field is updated even when the method returns
            // early.
            this.fwUpdate = (string)fwUpdate;

            if (this.fwUpdate.CompareTo(AUTO) != 0)
            {
                Console.WriteLine("\"FWUpdate\" is not \"auto\", Don't do CheckLocationSensor.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] \"FWUpdate\" is not \"auto\", Don't do CheckLocationSensor.");
                return;
            }
            Console.WriteLine("Enter CheckLocationSencor()");
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Enter CheckLocationSencor()");
            // Stops the timer and detaches the old handler first, so calling this again never
            // attaches the handler twice.
            locSensorTimer.Stop();
            if (locSensorTimerHandler != null)
                locSensorTimer.Elapsed -= locSensorTimerHandler;

            // At most two reboots for the location sensor. After that the timer stays stopped.
            if (rebootCntForLocSensor >= 2)
            {
                return;
            }

            locSensorTimerCount = 0;
            // Fires once, 10 seconds after arming, because AutoReset is false.
            locSensorTimer.Interval = 10 * 1000;
            locSensorTimerHandler = new ElapsedEventHandler(OnLocSensorTimerElapsed);
            locSensorTimer.Elapsed += locSensorTimerHandler;
            locSensorTimer.AutoReset = false;
            locSensorTimer.Enabled = true;
        }
    }
}
