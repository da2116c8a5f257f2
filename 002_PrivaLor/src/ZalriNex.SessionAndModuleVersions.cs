/*
 * Runs the service's response to session changes and reads version and carrier details from the
 * cellular module. On each logon, OnSessionChange resets per-session flags, restarts its registry
 * watchers, and counts a finished suspend/resume cycle once per logon/logoff pair. It then
 * launches the notifier and, if no check is already running, moves switchState from None to
 * Checking. For MBIM modules a timer polls until AT commands answer, then runs the type check,
 * profile cleanup and image switching. Logoff stops both timers. The GetCurrent* methods fill
 * shared fields (SKU, OEM PRI, carrier, misMatched) through QMI or AT commands, chosen by useQMI.
 */
using MbnApi;
using Microsoft.Win32;
using PrivaLor.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using wmiFunctions;

namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        #region Service interface handling
        ///<summary>Called when the service gets a request to continue.
        /// </summary>
        protected override void OnContinue()
        {
            // Only logs the request to the console and the service log; no watcher, timer or
            // switch state is touched here.
            System.Console.WriteLine("In OnContinue.");
            Util.WriteLog($"[{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] In OnContinue.");
        }

        /// <summary>
        /// Acts only on SessionLogon and SessionLogoff; any other reason is just logged by the two
        /// lines below. The logon branch does its bookkeeping on every logon, but the module check
        /// only starts when switchState is None, so a check still in progress from an earlier logon
        /// is not started twice.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            System.Console.WriteLine($"OnSessionChange: {changeDescription.Reason}, switchState: {switchState.ToString()}");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] OnSessionChange: {changeDescription.Reason}, switchState: {switchState.ToString()}");
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                // Per-session reset: the factory-mode log result returns to EXIT, and the
                // location-sensor reboot counter and request are cleared, so a reboot requested in
                // an earlier session is not carried into this one.
                showHasUpdatedInFactoryMode = true;
                factoryModeLogException = Share.ReturnCodeFlashFactoryMode.EXIT;
                rebootCntForLocSensor = 0;
                needToRebootForLocSensor = false;
                // An existing watcher is stopped and started again rather than rebuilt, so
                // OnRegistryKeyChangedForFwUpdate stays subscribed exactly once; only the first
                // logon creates and subscribes it.
                if (fwupdateWatcher != null)
                {
                    fwupdateWatcher.Stop();
                    fwupdateWatcher.Start();
                }
                else
                {
                    fwupdateWatcher = new RegistryWatcher(Microsoft.Win32.Registry.LocalMachine,
                                                          "SYSTEM\\" +
                                                          "\\CurrentControlSet\\" +
                                                          "\\Control\\" +
                                                          "\\Pelnolin\\" +
                                                          "\\ZalriNex");
                    fwupdateWatcher.RegistryKeyChangeEvent += OnRegistryKeyChangedForFwUpdate;
                    fwupdateWatcher.Start();
                }
                // The Setup\State watcher is started only when ImageState exists and differs from
                // IMAGE_STATE_COMPLETE. A missing value (null) starts nothing. The string cast
                // expects the value to be stored as a string.
                object imageState = GetRegistryKeyValue(RegistryHive.LocalMachine, imageStateKeyPath, "ImageState");
                if (imageState != null && ((string)imageState).CompareTo("IMAGE_STATE_COMPLETE") != 0)
                {
                    if (imgstateWatcher != null)
                    {
                        imgstateWatcher.Stop();
                        imgstateWatcher.Start();
                    }
                    else 
                    {
                        imgstateWatcher = new RegistryWatcher(Microsoft.Win32.Registry.LocalMachine,
                                                          "SOFTWARE\\" +
                                                          "\\Microsoft\\" +
                                                          "\\Windows\\" +
                                                          "\\CurrentVersion\\" +
                                                          "\\Setup\\" +
                                                          "\\State");
                        imgstateWatcher.RegistryKeyChangeEvent += OnRegistryKeyChangedForImageState;
                        imgstateWatcher.Start();
                    }
                }
                // When FWUpdate holds anything other than the FACTORY value, factory-mode logging
                // is switched off and any existing factory-mode log file is removed. When the
                // value is missing, fwUpdate keeps whatever it held before.
                object value = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "FWUpdate");
                if (value != null)
                {
                    fwUpdate = (string)value;
                    if (fwUpdate.CompareTo(ZalriNex.FACTORY) != 0)
                    {
                        canWriteFactoryModeLog = false;
                        if (File.Exists(FACTORY_MODE_LOG_PATH))
                        {
                            File.Delete(FACTORY_MODE_LOG_PATH);
                        }
                    }
                }


                // powerCycleCheck makes this block run once per logon/logoff pair, because only
                // the logoff branch clears it. Old logs under CommonApplicationData are pruned at
                // the same point.
                if (!powerCycleCheck)
                {
                    powerCycleCheck = true;
                    Util.DeleteOldLogs(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\RallaNex\\Logs");

                    // Defaults of 5 and 10 apply only when the registry values are missing. These
                    // are the remaining counts that the suspend handling below decrements.
                    powerCycle = GetRegistryValueOrDefault<Int32>(RegistryHive.LocalMachine, regKeyPath, "PowerCycle", 5, RegistryValueKind.DWord);
                    userModeCount = GetRegistryValueOrDefault<Int32>(RegistryHive.LocalMachine, regKeyPath, "UserModeCount", 10, RegistryValueKind.DWord);

                    // Three cases: no Suspend value means nothing is counted. A value of 1
                    // decrements both counters. Any other value is only logged. In both non-null
                    // cases Suspend is deleted afterwards, so one recorded suspend is counted at
                    // most once. Example: PowerCycle 5, UserModeCount 1 and Suspend 1 give
                    // PowerCycle 4, UserModeCount 0, and the event log listener is released.
                    object suspendObj = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Suspend");
                    if (suspendObj == null)
                    {
                        System.Console.WriteLine("No suspend record in registry. Don't count this time.");
                        Util.WriteLog($"[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No suspend record in registry. Don't count this time.");
                    }
                    else
                    {
                        // The unboxing cast expects Suspend to be stored as a DWORD.
                        if ((int)suspendObj == 1)
                        {
                            // Both counters stop at zero and are written back only when they
                            // actually change.
                            if (powerCycle > 0)
                            {
                                --powerCycle;
                                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "PowerCycle", powerCycle, RegistryValueKind.DWord);
                            }
                            if (userModeCount > 0)
                            {
                                --userModeCount;
                                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "UserModeCount", userModeCount, RegistryValueKind.DWord);
                                // Once the user-mode count reaches zero, raising events is
                                // switched off before the handler is removed and the listener
                                // disposed. eventLogListener is then null, so any later code that
                                // uses it must allow for that.
                                if (userModeCount <= 0)
                                {
                                    // remove eventlog entryWritten handler
                                    eventLogListener.EnableRaisingEvents = false;
                                    eventLogListener.EntryWritten -= OnEntryWritten;
                                    eventLogListener.Dispose();
                                    eventLogListener = null;
                                }
                            }
                            System.Console.WriteLine($"Suspend/Resume cycle completely. Power cycle: {powerCycle}, UserMode count: {userModeCount}");
                            Util.WriteLog($"[{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Suspend/Resume cycle completely. Power cycle: {powerCycle}, UserMode count: {userModeCount}");
                        }
                        else
                        {
                            System.Console.WriteLine("Suspend flag is not 1. Don't count this time.");
                            Util.WriteLog($"[{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Suspend flag is not 1. Power cycle: {powerCycle}, UserMode count: {userModeCount}");
                        }
                        // Removed whether or not it was 1, so the next logon only counts a freshly
                        // written suspend record.
                        DelRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Suspend");
                    }
                }               
                
                //Launch Notifier
                if (!Cmd.FindProcess("ZalriNexNotifier"))
                {
                    // The executable is expected in SERVICEFOLDER. A failed launch is only logged
                    // and does not stop the rest of the logon handling.
                    if (WinAPI_Interop.CreateProcess(new DirectoryInfo(SERVICEFOLDER).FullName + "\\ZalriNexNotifier.exe"))
                    {
                        Util.WriteLog($"[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Launch ZalriNexNotifier in OnSessionChange() successfully.");
                    }
                    else
                    {
                        Util.WriteLog($"[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Launch ZalriNexNotifier in OnSessionChange() failed.");
                    }
                }

                //Process profile/image switch
                if (switchState == ZalriNex.SwitchState.None)
                {
                    // Checking marks a check in progress. Each early return below puts the state
                    // back to None. The MBIM path instead leaves the state for the polling thread
                    // and its timer handler to reset.
                    switchState = ZalriNex.SwitchState.Checking;

                    // The three MBN managers are created lazily and reused on later logons.
                    // RegisterForNotifications is called only after all three exist.
                    if (m_MbnInterfaceManager == null)
                    {
                        m_MbnInterfaceManager = new MbnApi.MbnInterfaceManager();
                    }

                    if (m_MbnDeviceServicesManager == null)
                    {
                        m_MbnDeviceServicesManager = new MbnApi.MbnDeviceServicesManager();
                    }

                    if (m_MbnConnectionManager == null)
                    {
                        m_MbnConnectionManager = new MbnApi.MbnConnectionManager();
                    }
                    
                    RegisterForNotifications();

                    // An InstallerPending value of 1 arms a watcher on the service's registry key
                    // and ends this check with the state back at None. A missing value or any
                    // other value continues to the host check. If arming the watcher throws, the
                    // error is logged and the normal check continues.
                    object installerPendingObj = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "InstallerPending");
                    if (installerPendingObj == null)
                    {
                        System.Console.WriteLine($"There is no InstallerPending item in registry.");
                        Util.WriteLog($"[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] There is no InstallerPending item in registry.");
                    }
                    else
                    {
                        // The unboxing cast expects InstallerPending to be stored as a DWORD.
                        installerPending = (Int32)installerPendingObj;
                        System.Console.WriteLine($"installerPending: {installerPending}");
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] installerPending: {installerPending}");
                        if (installerPending == 1)
                        {
                            try
                            {
                                if (registryWatcher != null)
                                {
                                    registryWatcher.Stop();
                                    registryWatcher.Start();
                                }
                                else
                                {
                                    registryWatcher = new RegistryWatcher(Microsoft.Win32.Registry.LocalMachine,
                                                                      "SYSTEM" +
                                                                      "\\CurrentControlSet" +
                                                                      "\\Control" +
                                                                      "\\Pelnolin" +
                                                                      "\\ZalriNex");
                                    registryWatcher.RegistryKeyChangeEvent += OnRegistryKeyEventChanged;

                                    registryWatcher.Start();
                                }

                                switchState = ZalriNex.SwitchState.None;

                                return;
                            }
                            catch (Exception ex)
                            {
                                System.Console.WriteLine(ex.Message);
                                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ex.Message);
                            }
                        }
                    }

                    // When IgnoreSystemManufacturerAndSsid returns true, the manufacturer test is
                    // skipped entirely and hostSsid comes from GetSsidForTest instead.
                    if (!IgnoreSystemManufacturerAndSsid())
                    {
                        string systemManufacturer;
                        GetSystemManufacturerAndSsid(out systemManufacturer, out hostSsid);
                        // The check runs only on hosts whose manufacturer string contains "torritix",
                        // compared case-insensitively, and whose SSID is listed in
                        // SsidSetting.SSIDs. Either test failing ends the check.
                        if (!systemManufacturer.ToLower().Contains("torritix") ||
                            Array.IndexOf(SsidSetting.SSIDs, hostSsid) == -1)
                        {
                            Util.WriteLog($"[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The manufacturer of host is not \"Torritix\" or SSID excludes from table. Do nothing.");
                            System.Console.WriteLine($"The manufacturer of host is not \"Torritix\" or SSID excludes from table. Do nothing.");
                            switchState = ZalriNex.SwitchState.None;
                            return;
                        }
                    }                    
                    else
                    {
                        GetSsidForTest(out hostSsid);                       
                    }

                    // Reached only for accepted hosts. Registry setup and radio-state sync happen
                    // before the module mode is queried.
                    AddRegistryKey();

                    SyncRadioStateToUserAirPlane();

                    // Get module mode
                    object interfaceOrId;
                    // The out value's type follows the mode, as the casts below show: an
                    // IMbnInterface for MBIM modes and a string for RMNET. Unknown means no
                    // interface was found, and the check ends.
                    moduleMode = GetModuleMode(out interfaceOrId);
                    if (moduleMode == ModuleMode.Unknown)
                    {
                        Util.WriteLog($"[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Got no m_MbnInterface.");
                        System.Console.WriteLine($"Got no m_MbnInterface.");
                        switchState = ZalriNex.SwitchState.None;
                        return;
                    }
                    // Is MBIM mode
                    else if (moduleMode == ModuleMode.Mbim || moduleMode == ModuleMode.MbimIot)
                    {
                        // Later module queries such as GetCurrentQcn, GetCurrentSku and
                        // GetCurrentCarrier read m_MbnInterface.InterfaceID, so it must be set
                        // before they run.
                        m_MbnInterface = (IMbnInterface)interfaceOrId;

                        try
                        {
                            // The poll is set up on a separate thread. The surrounding try/catch
                            // only covers creating and starting that thread; exceptions thrown
                            // inside the thread or the timer handler never reach it.
                            Thread t1 = new Thread(() =>
                            {
                                // useQMI false sends the GetCurrent* methods down their AT-command
                                // paths. Any open QMI handle is disconnected and zeroed so it is
                                // not reused.
                                useQMI = false;
                                //Retry mechanism
                                if (_handle != IntPtr.Zero)
                                {
                                    PrivaLor.Utility.QMI.Disconnect(_handle);
                                    _handle = IntPtr.Zero;
                                }
                                // The timer is stopped and the previous handler removed before a
                                // new one is built. Without this, a handler from an earlier logon
                                // would fire alongside the new one.
                                timer.Stop();
                                if (timerHandler != null)
                                {
                                    timer.Elapsed -= timerHandler;
                                }

                                // State is checked again because the thread runs after
                                // OnSessionChange returns. If a logoff has reset the state to None
                                // in the meantime, no poll is set up.
                                if (switchState == SwitchState.Checking)
                                {
                                    timerCount = 0;
                                    // Each tick tests timerCount before incrementing it. Ticks
                                    // with counts 0 through 19 poll IsAtCmdReady, and the 21st
                                    // tick (count 20) gives up. That is 20 polls, roughly a minute
                                    // at 3 seconds each.
                                    timer.Interval = 3000; // 3 seconds
                                    timerHandler = EndCheckOnException((object sender, ElapsedEventArgs e) =>
                                    {
                                        System.Console.WriteLine("timer on elapsed....");
                                        if (timerCount++ >= 20)
                                        {
                                            System.Console.WriteLine($"Cannot get ready. Stop timer.");
                                            Util.WriteLog($"[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot get ready. Stop timer.");
                                            timer.Stop();
                                            timer.Elapsed -= timerHandler;
                                            switchState = ZalriNex.SwitchState.None;
                                            return;
                                        }

                                        // Once AT commands answer, the timer is stopped and
                                        // detached before the long check runs. When they do not,
                                        // the timer is restarted only while getOnRemoval is false;
                                        // otherwise polling stops here.
                                        if (IsAtCmdReady())
                                        {
                                            timer.Stop();
                                            timer.Elapsed -= timerHandler;
                                            System.Console.WriteLine($"OnSessionChange.SessionLogon(): It is ready to check image switching.");
                                            Util.WriteLog($"[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] OnSessionChange.SessionLogon(): It is ready to check image switching.");

                                            // DisableIoT runs before the version is read. If the
                                            // current version does not match the PC/IoT type for
                                            // hostSsid, the check ends with an END marker in the
                                            // log.
                                            DisableIoT(hostSsid);
                                            string currentVersion = GetCurrentVersion();
                                            if (!HasSamePcIotType(currentVersion, hostSsid))
                                            {
                                                switchState = ZalriNex.SwitchState.None;
                                                System.Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                                                Util.WriteLog("===================================== END =====================================" + Environment.NewLine);
                                                return;
                                            }

                                            // FCC unlock comes before any profile deletion or
                                            // image switching.
                                            FccUnlock();

                                            // Tell whow to delete Test profile 
                                            if (GetRegistryValueOrDefault<Int32>(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Delete_Counter", 0, RegistryValueKind.DWord) != 0)
                                            {
                                                // A nonzero Testprofile_Delete_Counter (default 0)
                                                // makes DeleteTestProfile run first. A result of 1
                                                // ends the check without image switching; any other
                                                // result falls through to ImageSwitching.
                                                if (DeleteTestProfile() == 1)
                                                {
                                                    switchState = ZalriNex.SwitchState.None;
                                                    return;
                                                }
                                                else
                                                {
                                                    ImageSwitching();
                                                }
                                            }
                                            else
                                            {
                                                ImageSwitching();
                                            }

                                            // Post-switch work runs only when ImageSwitching has
                                            // left the state at None. A pending location-sensor
                                            // reboot takes precedence: at*breset is sent and the
                                            // PC-info timer is not started.
                                            if (switchState == ZalriNex.SwitchState.None)
                                            {
                                                if (needToRebootForLocSensor)
                                                {
                                                    needToRebootForLocSensor = false;
                                                    executeATCmd("at*breset");
                                                    return;
                                                }

                                                // The PC-info handler is detached before being
                                                // attached again, so only one handler fires per
                                                // minute. CheckPcInfo(true) gives an immediate check
                                                // first.
                                                if (pcinfoTimer.Enabled)
                                                {
                                                    pcinfoTimer.Stop();
                                                    pcinfoTimer.Elapsed -= pcinfoTimerHandler;
                                                }
                                                // Check pc info when SessionLogon
                                                CheckPcInfo(true);

                                                // Auto check Pc info every 1 minute
                                                pcinfoTimer.Interval = 60000; // 60 seconds
                                                // The lambda passes the caller name to
                                                // OnPcInfoTimerElapsed. With AutoReset true, the
                                                // check repeats every 60 seconds until logoff or the
                                                // next logon stops it.
                                                pcinfoTimerHandler = (object obj, ElapsedEventArgs arg) =>
                                                    OnPcInfoTimerElapsed(obj, arg, "OnSessionChange()");

                                                pcinfoTimer.Elapsed += pcinfoTimerHandler;
                                                pcinfoTimer.AutoReset = true;
                                                pcinfoTimer.Enabled = true;
                                            }
                                        }
                                        else if (!getOnRemoval)
                                        {
                                            timer.Start();
                                        }
                                    });
                                    // AutoReset false gives one tick per Start, which is why the
                                    // handler restarts the timer itself while the module is not
                                    // yet ready.
                                    timer.Elapsed += timerHandler;
                                    timer.AutoReset = false;
                                    timer.Enabled = true;
                                }
                            });
                            t1.Start();
                        }
                        catch (System.Exception ex)
                        {
                            // Only a failure to create or start the polling thread lands here. The
                            // check is abandoned and the state returns to None.
                            Util.WriteLog($"[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ParseExceptionCode(ex));
                            System.Console.WriteLine($"{ParseExceptionCode(ex)}");
                            switchState = ZalriNex.SwitchState.None;
                            return;
                        }
                    }
                    // Is RMNET mode
                    else if (moduleMode == ModuleMode.RmNet) 
                    {
                        // For RMNET the module is switched to MBIM using the string id, and this
                        // check ends at once without image switching.
                        Util.WriteLog($"[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Got RMNET Interface. Switch to MBIM.");
                        System.Console.WriteLine($"Got RMNET Interface. Switch to MBIM.");
                        SetRmnetToMbim(interfaceOrId as string);
                        switchState = ZalriNex.SwitchState.None;
                        return;
                    }
                }
            }
            else if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                // Allows suspend counting again on the next logon, and stops both timers so no
                // poll or PC-info check runs without a user session. A readiness poll stopped
                // while Checking ends its check, so the next logon checks again.
                powerCycleCheck = false;
                if (timer.Enabled)
                {
                    timer.Stop();
                    if (timerHandler != null)
                    {
                        timer.Elapsed -= timerHandler;
                    }
                    if (switchState == ZalriNex.SwitchState.Checking)
                    {
                        switchState = ZalriNex.SwitchState.None;
                    }
                }
                // The PC-info timer is stopped without touching switchState. A later successful
                // check attaches a fresh handler.
                if (pcinfoTimer.Enabled)
                {
                    pcinfoTimer.Stop();
                    if (pcinfoTimerHandler != null)
                    {
                        pcinfoTimer.Elapsed -= pcinfoTimerHandler;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Reads the QCN version over QMI by interface ID into qcnVerInModule. m_MbnInterface must
        /// already be set by the MBIM path.
        /// </summary>
        private void GetCurrentQcn()
        {
             PrivaLor.Utility.QMI.GetQCNVersion(m_MbnInterface.InterfaceID, out qcnVerInModule);
             System.Console.WriteLine("qcnVerInModule: " + qcnVerInModule);
             Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] qcnVerInModule: " + qcnVerInModule);
        }

        /// <summary>
        /// Fills currentSkuInModule from QMI or from at*bsku?. The AT path takes the first line
        /// starting with *BSKU: or !SKU:, and the offset skips the label plus one space. Example:
        /// "*BSKU: X123" yields "X123". If no line matches, the field keeps its previous value.
        /// </summary>
        private void GetCurrentSku()
        {
            System.Console.WriteLine("GetCurrentSku");
            if (useQMI)
            {
                PrivaLor.Utility.QMI.GetSku(m_MbnInterface.InterfaceID, out currentSkuInModule);
                System.Console.WriteLine("currentSkuInModule: " + currentSkuInModule);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currentSkuInModule: " + currentSkuInModule);
            }
            else
            {
                var atrets = executeATCmd("at*bsku?");
                foreach (var item in atrets)
                {
                    if (item.StartsWith("*BSKU:"))
                    {
                        currentSkuInModule = item.Substring("*BSKU: ".Length);
                        break;
                    }
                    else if (item.StartsWith("!SKU:"))
                    {
                        currentSkuInModule = item.Substring("!SKU: ".Length);
                        break;
                    }
                }
                System.Console.WriteLine("currentSkuInModule: " + currentSkuInModule);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currentSkuInModule: " + currentSkuInModule);
            }
        }

        /// <summary>
        /// The QMI path needs an open _handle. The AT path tries at*bpriid? up to five times,
        /// reading the text after "Revision: ". It sleeps 500 ms after every attempt, including a
        /// successful one, so even a first-try hit costs half a second. If nothing matches,
        /// currentOemPriVerInModule is left unchanged.
        /// </summary>
        private void GetCurrentOem()
        {
            System.Console.WriteLine("GetCurrentOem");
            if (useQMI)
            {
                PrivaLor.Utility.QMI.GetOEMPriInfo(_handle, out currentOemPriVerInModule);
                System.Console.WriteLine("currentOemPriVerInModule: " + currentOemPriVerInModule);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currentOemPriVerInModule: " + currentOemPriVerInModule);
            }
            else
            {
                int retryCount = 0;
                bool fOEmPriGot = false;
                while (!fOEmPriGot && retryCount < 5)
                {
         
                    var atrets = executeATCmd("at*bpriid?");
                    foreach (var item in atrets)
                    {
                        if (item.StartsWith("Revision:"))
                        {
                            currentOemPriVerInModule = item.Substring("Revision: ".Length);
                            fOEmPriGot = true;
                            System.Console.WriteLine("currentOemPriVerInModule: " + currentOemPriVerInModule);
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currentOemPriVerInModule: " + currentOemPriVerInModule);
                            break;
                        }
                    }
                    Thread.Sleep(500);
                    retryCount++;
                }                
            }
        }

        private void GetCurrentCarrier()
        {
            System.Console.WriteLine("GetCurrentCarrier");
            // Starting these at empty keeps the AUTO-SIM comparison further down valid when the AT
            // output has no preferred-carrier line.
            string prefCarrierName = string.Empty;
            string prefFwVer = string.Empty;
            string prefCaPriVer = string.Empty;

            if (useQMI)
            {
                // The current firmware, carrier and carrier PRI come through _handle, while the
                // preferred settings are read by interface ID.
                PrivaLor.Utility.QMI.GetPrefCarrierFw(_handle, out currentVer, out currentCarrierInModule, out currentCapriVerInModule);
                PrivaLor.Utility.QMI.GetFirmwarePref(m_MbnInterface.InterfaceID, out prefFwVer, out prefCarrierName, out prefCaPriVer);
                System.Console.WriteLine("currentVer: " + currentVer);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currentVer: " + currentVer);
                System.Console.WriteLine("currentCarrierInModule: " + currentCarrierInModule);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currentCarrierInModule: " + currentCarrierInModule);
                System.Console.WriteLine("currentCapriVerInModule: " + currentCapriVerInModule);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currentCapriVerInModule: " + currentCapriVerInModule);
                System.Console.WriteLine("prefFwVer: " + prefFwVer);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] prefFwVer: " + prefFwVer);
                System.Console.WriteLine("prefCarrierName: " + prefCarrierName);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] prefCarrierName: " + prefCarrierName);
                System.Console.WriteLine("prefCaPriVer: " + prefCaPriVer);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] prefCaPriVer: " + prefCaPriVer);
                // misMatched is true only when the preferred carrier is not AUTO-SIM and either
                // the firmware version or the carrier differs. A preference of AUTO-SIM always
                // gives false.
                if (prefCarrierName.CompareTo("AUTO-SIM") != 0)
                {
                    if (currentVer.CompareTo(prefFwVer) != 0 ||
                        currentCarrierInModule.CompareTo(prefCarrierName) != 0)
                    {
                        misMatched = true;
                    }
                    else
                    {
                        misMatched = false;
                    }
                }
                else
                {
                    misMatched = false;
                }
            }
            else
            {
                var atrets = executeATCmd("at*bimpref?");
                foreach (var item in atrets)
                {
                    if (item.StartsWith("preferred carrier name:"))
                    {
                        // Each Substring offset includes the padding after its label, so values
                        // are read from a fixed column of the at*bimpref? output.
                        prefCarrierName = item.Substring("preferred carrier name:  ".Length);
                        System.Console.WriteLine("prefCarrierName: " + prefCarrierName);
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] prefCarrierName: " + prefCarrierName);
                    }
                    else if (item.StartsWith("current fw version:"))
                    {
                        currentVer = item.Substring("current fw version:      ".Length);
                        System.Console.WriteLine("currentVer: " + currentVer);
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currentVer: " + currentVer);
                    }
                    else if (item.StartsWith("current carrier name:"))
                    {
                        // The carrier is the fourth space-separated token, after the three label
                        // words. Example: "current carrier name: XYZ" gives cells [current,
                        // carrier, name:, XYZ] and the carrier XYZ.
                        string[] cells = item.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        currentCarrierInModule = cells[3];
                    }
                    else if (item.StartsWith("current config name:"))
                    {
                        // The fourth token is split on underscores, and its second and third parts
                        // form the carrier PRI version. Example: "current config name: A_B_C_D"
                        // gives "B_C".
                        string[] names = item.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        string[] versions = names[3].Split(new char[] { '_' });
                        currentCapriVerInModule = versions[1] + "_" + versions[2];
                    }
                    else
                    {
                        // Every unlabelled line resets misMatched to false unless it contains
                        // "mismatch". That sets true and stops parsing, so labelled lines after it
                        // are not read.
                        if (item.Contains("mismatch"))
                        {
                            misMatched = true;
                            break;
                        }
                        misMatched = false;
                    }
                }
            }

            //fwUpdate = auto mode, carrier name = AUTO-SIM, need to set the current carrier name
            if (prefCarrierName.CompareTo("AUTO-SIM") == 0 && fwUpdate.CompareTo(ZalriNex.AUTO) == 0)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Disable auto sim switch in module and set to " + currentCarrierInModule);
                System.Console.WriteLine("Disable auto sim switch in module and set to " + currentCarrierInModule);
                // In auto FWUpdate mode with an AUTO-SIM preference, the preference is pinned to
                // the module's current carrier. QMI also passes the firmware and PRI versions; the
                // AT path passes only the carrier name.
                if (useQMI)
                {
                    PrivaLor.Utility.QMI.SetFirmwarePref(m_MbnInterface.InterfaceID, currentVer, currentCarrierInModule, currentCapriVerInModule);
                }
                else
                {
                    executeATCmd("at*bimpref=" + currentCarrierInModule);
                }
            }

            /*
               The logic here is as below;
               We get mcc and mnc then to determine the carrier for AUTO_SIM:
               1) Filter mcc_mnc_carrier based on mcc 
                  MCC:Identained by three decimal digits (Limited country resource to three digits)
                  [MCC][MNC][MSIN]:Mobile Country Code + Mobile Network Code + MSIN
               2) Check wild character in mnc 
               3) Check PTCRB
            */
            if (autoSimMatched)
            {
                try
                {
                    string currentProviderId = string.Empty;
                    // The registry value PLMNForTest takes precedence. The SIM's home provider is
                    // read only when there is an interface and the SIM is not reported missing.
                    object value = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "PLMNForTest");
                    if (value != null)
                    {
                        currentProviderId = (string)value;
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Current provider id for test: " + currentProviderId);
                        System.Console.WriteLine($"Current provider id for test: " + currentProviderId);
                    }
                    else if (m_MbnInterface != null && 
                             m_MbnInterface.GetReadyState() != MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED)                        
                    {
                        currentProviderId = m_MbnInterface.GetHomeProvider().providerID;
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Current provider id: " + currentProviderId);
                        System.Console.WriteLine($"Current provider id: " + currentProviderId);
                    }
                    // With no provider ID, currentCarrier is cleared so that the fallback at the
                    // end uses the module's own carrier.
                    if (string.IsNullOrEmpty(currentProviderId))
                    {
                        currentCarrier = string.Empty;
                    }
                    else
                    {
                        // The first three characters are the MCC and the rest the MNC. Example:
                        // "123456" gives MCC "123" and MNC "456". An ID shorter than three
                        // characters throws, is logged by the catch, and leaves currentCarrier as
                        // it was.
                        string currMcc = currentProviderId.Substring(0, 3);
                        string currMnc = currentProviderId.Substring(3);
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currMcc: " + currMcc + ", currMnc: " + currMnc);
                        System.Console.WriteLine("currMcc: " + currMcc + ", currMnc: " + currMnc);

                        // Distinct returns a deferred query, so each foreach below enumerates and
                        // deduplicates the list again.
                        var distinctList = mcc_Mnc_Carriers.Distinct(new DistinctItemComparer());
                        foreach (var i in distinctList)
                        {
                            System.Console.WriteLine(i.mcc + ":" + i.mnc + ":" + i.carrier);
                        }

                        // An exact MCC and MNC match sets the carrier and stops. Every
                        // non-matching entry sets GENERIC, so after the loop the result is the
                        // matched carrier or GENERIC. An empty list leaves currentCarrier
                        // untouched.
                        foreach (var item in distinctList)
                        {
                            if (item.mcc.CompareTo(currMcc) == 0 && item.mnc.CompareTo(currMnc) == 0)
                            {
                                currentCarrier = item.carrier;
                                break;
                            }
                            else
                            {
                                /* Step1:
                                 * When MCC match but MNC mis-match(on the datasheet/MNC wildcard of the carrier).We'll go into step2 then.
                                 * ELse we will get a corresponding workable carrier.
                                 */
                                currentCarrier = "GENERIC";
                                continue;                                
                            }
                        }

                        /* Step2:
                         * This time we don't care the specified carrier, just care only PTCRB msg.
                         * If "MCC" match, and "MNC" also match wildcard;
                         * we have to go to next step to see this network implement the corresponding requirement or not.
                         * else it's supported network
                         */
                        if (currentCarrier == "GENERIC")
                        {
                            foreach (var item in distinctList.Where(c => c.carrier == "PTCRB"))
                            {
                                if (item.mcc.CompareTo(currMcc) == 0)
                                {
                                    if ((item.mnc.CompareTo("**") == 0 && currMnc.Length == 2) ||
                                        (item.mnc.CompareTo("***") == 0 && currMnc.Length == 3))
                                    {
                                        currentCarrier = item.carrier;
                                        break;
                                    }
                                }
                            }                       
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Exception: " + ex.Message);
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Exception: " + ex.Message);
                }
            }

            // currentCarrier is not reset at the start of the method. When autoSimMatched is
            // false, it keeps the value from an earlier call and falls back to the module's
            // carrier only if it is empty.
            if(currentCarrier == string.Empty)
            {
                currentCarrier = currentCarrierInModule;
            }
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Current Carrier: " + currentCarrier);
            System.Console.WriteLine($"Current Carrier: " + currentCarrier);
        }

        /// <summary>
        /// Does nothing when the zip is missing. Non-zip files in the target folder are removed
        /// first, because ExtractToDirectory fails on files that already exist. Errors are logged,
        /// not rethrown, so callers cannot tell a failed extraction from a successful one.
        /// </summary>
        private void DecompressZipFile(string zipFilePath, string extractFolderPath)
        {
            try
            {
                if (File.Exists(zipFilePath))
                {
                    DeleteFilesExceptZip(extractFolderPath);
                    ZipFile.ExtractToDirectory(zipFilePath, extractFolderPath);
                }
            }
            catch (Exception ex)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot decompress the image zip: " + zipFilePath + " , " + ex.Message);
                System.Console.WriteLine("Cannot decompress the image zip: " + zipFilePath);
            }
        }

        /// <summary>
        /// Only top-level files are examined, and the extension test ignores case, so archives
        /// survive. The first failed delete, or a missing folder, ends the loop; it is logged and
        /// the remaining files are left in place.
        /// </summary>
        private void DeleteFilesExceptZip(string folderPath)
        {
            try
            {
                string[] files = Directory.GetFiles(folderPath);
                foreach (string filePath in files)
                {
                    if (Path.GetExtension(filePath).ToLower() != ".zip")
                    {
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Delete files error ocurred: " + ex.Message);
                System.Console.WriteLine("Delete files error ocurred: " + ex.Message);
            }
        }

        /// <summary>
        /// A 32-bit process on 64-bit Windows has System32 paths redirected by WOW64. The SysNative
        /// alias reaches the real folder. Example: Windows\System32\drivers\a.sys becomes
        /// Windows\SysNative\drivers\a.sys. On a 32-bit OS, in a 64-bit process, or for other
        /// paths, the input is returned unchanged.
        /// </summary>
        private string ConvertSystem32Path(string path)
        {
            if (!Environment.Is64BitOperatingSystem || Environment.Is64BitProcess)
            {
                return path;
            }

            string system32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32");
            string sysnative = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysNative");

            if (path.StartsWith(system32, StringComparison.OrdinalIgnoreCase))
            {
                string relativePath = path.Substring(system32.Length);
                return sysnative + relativePath;
            }

            return path;
        }
    }
}
