/*
 * Drives a modem firmware image switch. StartImageSwitching decides whether a downgrade needs the
 * user's consent, unpacks the package, sends "at*bboothold" and starts a fastboot flash in a new
 * process. When consent is needed, it shows a toast and enables a FileSystemWatcher, then returns.
 * FileWatcher_Created reacts to the answer file, updates the DowngradeCount registry value, and
 * either calls StartImageSwitching again with confirmed set or ends the switch. runEdlFlash is a
 * separate path that finds the QDLoader serial port through WMI and runs the Sahara then Firehose
 * exchanges. switchState, downgradeCount, downloadFiles and fileSystemWatcher are fields shared
 * across these calls and the watcher callback.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.IO.Ports;
using System.Management;
using System.IO.Compression;
using Microsoft.Win32;
using MbnApi;

using PrivaLor.Utility;

using QLib;


namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        /// <summary>
        /// Runs on the watcher's thread for each .txt file created in the watched folder. It acts
        /// only while switchState is Switching and the name contains one of the three answer names;
        /// any other file is just deleted. Each answer disables the watcher first, so later files
        /// do not re-enter, and lowers DowngradeCount by one without going below zero.
        /// </summary>
        private void FileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // DirectoryInfo is used only to take the last path segment as a name; building it does
            // not require a directory to exist at that path.
            DirectoryInfo directoryInfo = new DirectoryInfo(e.FullPath.ToString());


            // Contains is used rather than equality, so any created name that includes
            // "downgrade_agree.txt" also counts as a yes.
            if (directoryInfo.Name.Contains("downgrade_agree.txt") && switchState == SwitchState.Switching)
            {
                Console.WriteLine("User press \"Yes\" to allow to downgrade.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] User press \"Yes\" to allow to downgrade.");
                fileSystemWatcher.EnableRaisingEvents = false;

                if (downgradeCount > 0)
                {
                    downgradeCount--;
                }
                // The lowered count is stored before flashing. For example, a stored 1 becomes 0,
                // so the next unconfirmed downgrade takes the "do nothing" branch of
                // StartImageSwitching instead of asking again.
                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "DowngradeCount", downgradeCount, RegistryValueKind.DWord);
                // Passing confirmed as true lets the flash go ahead without asking again, whatever
                // count this answer left.
                StartImageSwitching(downloadFiles, true);
            }
            else if (directoryInfo.Name.Contains("downgrade_disagree.txt") && switchState == SwitchState.Switching)
            {
                Console.WriteLine("User press \"No\" to not allow to downgrade.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] User press \"No\" to not allow to downgrade.");
                // Resetting switchState to None makes any later answer file fall through to the
                // delete below without acting.
                switchState = SwitchState.None;
                fileSystemWatcher.EnableRaisingEvents = false;
                if (downgradeCount > 0)
                {
                    downgradeCount--;
                }
                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "DowngradeCount", downgradeCount, RegistryValueKind.DWord);

                // Even though no firmware is flashed, a changed USB composition or downloaded EFS
                // still ends in a modem reset, reported with a REBOOTING toast and the
                // DownloadDone state.
                if (setUsbcomp || IsEfsDownloaded())
                {
                    Console.WriteLine("Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                    Cmd.NotifyToast(Cmd.DownloadState.REBOOTING, new List<string> { "modem" });
                    switchState = SwitchState.DownloadDone;
                    if (useQMI)
                    {
                        // The reset goes through the MBIM operating mode when useQMI is set,
                        // otherwise through the "at*breset" AT command.
                        QMI.SetOperatingMode(m_MbnInterface.InterfaceID, (uint)QLib.MBIM_DEVICE_OPERATING_MODES.RESET);
                    }
                    else
                    {
                        executeATCmd("at*breset", true);
                    }
                }

                Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                Util.WriteLog("===================================== END =====================================" + Environment.NewLine);
            }
            else if (directoryInfo.Name.Contains("downgrade_timeout.txt") && switchState == SwitchState.Switching)
            {
                // A timeout is handled like a yes: the count is lowered and the switch resumes
                // with confirmed set.
                Console.WriteLine("Downgrade confirmation timeout. Froce to downgrade.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Downgrade confirmation timeout. Froce to downgrade.");
                fileSystemWatcher.EnableRaisingEvents = false;

                if (downgradeCount > 0)
                {
                    downgradeCount--;
                }
                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "DowngradeCount", downgradeCount, RegistryValueKind.DWord);
                StartImageSwitching(downloadFiles, true);
            }
            // The file is deleted whatever branch ran, so a stale answer file cannot trigger a
            // later prompt. A file its writer still holds open stays, and is logged.
            try
            {
                File.Delete(e.FullPath.ToString());
            }
            catch (IOException ex)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ex.Message);
            }
        }

        /// <summary>
        /// Returns early in three cases: a test profile deletion that returns 1, an unconfirmed
        /// downgrade (prompting or doing nothing), and an unpack failure. Otherwise it falls
        /// through to boot hold and the fastboot flash.
        /// </summary>
        private void StartImageSwitching(List<string> files, bool confirmed = false)
        {
            // Because && short-circuits, DeleteTestProfile runs only while
            // Testprofile_Deletion_Done reads 0, which is also the default when the value is
            // absent.
            if ((GetRegistryValueOrDefault(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Deletion_Done", 0, RegistryValueKind.DWord) == 0) && DeleteTestProfile() == 1)
            {
                // Abort image switching;
                switchState = SwitchState.None;
                return;
            }
            // The downgrade check applies only when the MCF_Found bit is set in matchedFound;
            // otherwise the flash starts straight after a START toast.
            if ((matchedFound & MatchedFound.MCF_Found) == MatchedFound.MCF_Found)
            {
                // A positive comparison of currentVer against preferredVer takes the downgrade
                // path; zero or negative takes the plain upgrade toast.
                if (VersionCompare(currentVer, preferredVer, VersionFormat.Unknown) > 0)
                {
                    // When the value is not yet in the registry it defaults to 1, so the first
                    // downgrade asks the user once. A confirmed call is not asked again.
                    downgradeCount = GetRegistryValueOrDefault(RegistryHive.LocalMachine, regKeyPath, "DowngradeCount", 1, RegistryValueKind.DWord);
                    // Returning here leaves switchState unchanged, so FileWatcher_Created can
                    // still see Switching when the answer arrives.
                    if (downgradeCount > 0 && !confirmed)
                    {
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user fw downgrade confirmation.");
                        Cmd.NotifyToast(Cmd.DownloadState.START_DOWNGRADE);
                        // An existing watcher is only re-enabled, so the Created handler is
                        // attached just once.
                        if (fileSystemWatcher != null)
                        {
                            fileSystemWatcher.EnableRaisingEvents = true;
                        }
                        else
                        {
                            // The watcher is built once and reused; it watches only the top level
                            // of the RallaNex folder under the common application data folder, for
                            // .txt files.
                            fileSystemWatcher = new FileSystemWatcher
                            {
                                Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) ?? "", "RallaNex"),
                                NotifyFilter = NotifyFilters.LastAccess
                                | NotifyFilters.LastWrite
                                | NotifyFilters.FileName
                                | NotifyFilters.CreationTime,
                                Filter = "*.txt",
                                IncludeSubdirectories = false,
                                EnableRaisingEvents = true
                            };
                            fileSystemWatcher.Created += FileWatcher_Created;
                        }
                        return;
                    }
                    else if (downgradeCount <= 0 && !confirmed)
                    {
                        Console.WriteLine($"downgradeCount = {downgradeCount}, do nothing.");
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] downgradeCount = {downgradeCount}, do nothing.");
                        switchState = SwitchState.None;
                        if (fileSystemWatcher != null)
                        {
                            // Disabling the watcher stops any answer file from an earlier prompt
                            // from being handled.
                            fileSystemWatcher.EnableRaisingEvents = false;
                        }

                        // This mirrors the "No" answer: without a flash, a changed USB composition
                        // or downloaded EFS still triggers a modem reset.
                        if (setUsbcomp || IsEfsDownloaded())
                        {
                            Console.WriteLine("Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                            Cmd.NotifyToast(Cmd.DownloadState.REBOOTING, new List<string> { "modem" });
                            switchState = SwitchState.DownloadDone;
                            if (useQMI)
                            {
                                QMI.SetOperatingMode(m_MbnInterface.InterfaceID, (uint)QLib.MBIM_DEVICE_OPERATING_MODES.RESET);
                            }
                            else
                            {
                                executeATCmd("at*breset", true);
                            }
                        }

                        Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                        Util.WriteLog("===================================== END =====================================" + Environment.NewLine);
                        return;
                    }
                }
                else
                {
                    // The current version is not newer than the preferred one, so the user is told
                    // a normal upgrade is starting.
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user fw upgrade starting.");
                    Cmd.NotifyToast(Cmd.DownloadState.START);
                }
            }
            else
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user fw upgrade starting.");
                Cmd.NotifyToast(Cmd.DownloadState.START);
            }

            // A non-zero result from unpacking stops the switch and resets switchState.
            if (Cmd.UnpackSOP(files) != 0)
            {
                // The first entry of files is named in the log as the package that failed to
                // unpack.
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Can't unpack SOP file !! => " + files[0]);
                Console.WriteLine("Can't unpack SOP file !! => " + files[0]);
                // Writes to the service's event log with event id 9001 so the failure is visible
                // outside the service's own log file.
                eventLog1.WriteEntry("Cannot unpack image files.", EventLogEntryType.Error, 9001);
                switchState = SwitchState.None;
                return;
            }

            Console.WriteLine("execute \"at*bboothold\", use fastboot download.");
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] execute \"at*bboothold\", use fastboot download.");
            // Boot hold is requested before the fastboot process starts; switchState is not
            // changed on this path.
            executeATCmd("at*bboothold", true);

            runFastbootFlashByNewProcess(files);
        }

        /// <summary>
        /// Blocks the calling thread with no time limit until WMI reports a device from the named
        /// manufacturer, and then a QDLoader port. It then opens that port, runs the Sahara and
        /// Firehose exchanges through DataSender, closes the port and marks the download done.
        /// </summary>
        private void runEdlFlash()
        {
            // Set serial port setting
            Console.WriteLine("Download Port Setting...");
            // The same searcher is reused, and each Get call runs the WQL query again, so newly
            // attached devices show up on later polls.
            ManagementObjectSearcher searcher_connect = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE manufacturer = \"Jalsanix Wireless Incorporated\"");

            // Polls every 100 ms and writes a log line on every pass until at least one matching
            // device appears.
            while (searcher_connect.Get().Count == 0)
            {
                Thread.Sleep(100);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Waitting for ManagementObjectSearcher query Win32_PnPEntity");
            }


            bool foundPort = false;
            // Every pass scans all entries, so if several QDLoader ports match, the last one
            // scanned wins. The 500 ms sleep and log line run even on the pass that finds the
            // port.
            while (!foundPort)
            {
                foreach (ManagementObject queryObj in searcher_connect.Get())
                {
                    string searched_port = queryObj.GetPropertyValue("Caption").ToString();
                    if (searched_port.StartsWith("Jalsanix Wireless QDLoader Port ("))
                    {
                        // Takes the text inside the parentheses of the caption as the port name,
                        // for example "Jalsanix Wireless QDLoader Port (COM5)" gives "COM5".
                        Global.portName = searched_port.Split('(', ')')[1];
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Found the QDLoader port : " + Global.portName);
                        switchState = SwitchState.Switching;
                        foundPort = true;
                    }
                }
                Thread.Sleep(500);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Waitting for QDLoader port available.");
            }

            // Set Serial Port Setting
            Console.WriteLine("\nGlobal.portName = " + Global.portName);
            // The port is opened at 9600 baud, 8 data bits, no parity, one stop bit, no handshake,
            // with RTS raised and a 20 second read timeout.
            Global.mySerialPort = new SerialPort(Global.portName);
            Global.mySerialPort.BaudRate = 9600;
            Global.mySerialPort.Parity = Parity.None;
            Global.mySerialPort.StopBits = StopBits.One;
            Global.mySerialPort.DataBits = 8;
            Global.mySerialPort.Handshake = Handshake.None;
            Global.mySerialPort.RtsEnable = true;
            Global.mySerialPort.ReadTimeout = 20000;
            // The receive handler and currentState are both set before Open, so currentState
            // already holds SAHARA_STAGE when data can first arrive.
            Global.mySerialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceiver.DataReceivedHandler);
            Global.currentState = State.SAHARA_STAGE;
            Global.mySerialPort.Open();

            // Sahara runs first and Firehose second; the port is closed only after both calls
            // return.
            Console.WriteLine("begin Firehose Handshake.");
            // Initialize
            DataSender.startSaharaProtocol();
            // Download
            DataSender.startFirehoseHandshake();

            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Firehose Handshake done , close serial port.");
            // Close serial port
            Global.mySerialPort.Close();

            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user device rebooting.");
            Cmd.NotifyToast(Cmd.DownloadState.REBOOTING);
            // DownloadDone is set before temporary files are removed, matching the REBOOTING toast
            // just sent.
            switchState = SwitchState.DownloadDone;
            // Downlaod finished and remove all tmp file
            RemoveAllTempFile();
            Console.WriteLine("Donwnload Finished.");
            Console.WriteLine("Upgrading...");
        }
    }
}
