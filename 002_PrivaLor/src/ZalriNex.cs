/*
 * Handles a Windows service's registry-change callbacks and its Kernel-Power event-log entries.
 * The main handler waits for InstallerPending to read 0. It then stops its own watcher, launches
 * the notifier process and creates the mobile broadband managers. For an MBIM module it starts a
 * thread whose one-shot 3-second timer polls AT-command readiness before running image switching
 * and a 60-second PC-info timer. The switchState field gates this work: None lets a check begin,
 * and Checking marks one in progress. The event-log handler counts suspend/resume cycles through a
 * Suspend registry flag that suspend (506) writes and resume (507) consumes, decrementing
 * PowerCycle and UserModeCount.
 */
using PrivaLor.Utility;
using MbnApi;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using wmiFunctions;

namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        /// <summary>
        /// Reads the FWUpdate value on each change. When it no longer matches FACTORY, further
        /// factory-mode logging is turned off and any existing factory-mode log file is deleted. A
        /// missing value leaves everything unchanged. The cast requires a string value, so a DWORD
        /// stored under this name would throw InvalidCastException.
        /// </summary>
        private void OnRegistryKeyChangedForFwUpdate(object sender, RegistryKeyChangeEventArgs e)
        {
            Console.WriteLine("The key " + e.Hive + "\\" + e.KeyPath + " changed.");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The key {e.Hive}\\{e.KeyPath} changed.");

            var result = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "FWUpdate");
            if (result != null)
            {
                fwUpdate = ((string)result);
                // CompareTo returns 0 only for an equal string, so any other text, including a
                // different case under a culture-sensitive comparison, counts as leaving factory
                // mode.
                if (fwUpdate.CompareTo(FACTORY) != 0)
                {
                    canWriteFactoryModeLog = false;
                    if (File.Exists(FACTORY_MODE_LOG_PATH))
                    {
                        File.Delete(FACTORY_MODE_LOG_PATH);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing beyond logging and re-syncing the radio state through
        /// SyncRadioStateToUserAirPlane, once per notification, so repeated key writes cause
        /// repeated syncs.
        /// </summary>
        private void OnRegistryKeyChangedForRadioState(object sender, RegistryKeyChangeEventArgs e)
        {
            Console.WriteLine("The key " + e.Hive + "\\" + e.KeyPath + " changed.");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The key {e.Hive}\\{e.KeyPath} changed.");
            
            SyncRadioStateToUserAirPlane();
        }

        /// <summary>
        /// Main registry handler that drives the whole switching check once installation has
        /// finished. It returns early when InstallerPending is absent, and does nothing further
        /// while that value is nonzero, leaving the watcher active.
        /// </summary>
        private void OnRegistryKeyEventChanged(object sender, RegistryKeyChangeEventArgs e)
        {
            Console.WriteLine("The key " + e.Hive + "\\" + e.KeyPath + " changed.");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The key {e.Hive}\\{e.KeyPath} changed.");

            // These counters are refreshed before the InstallerPending check, so they track the
            // registry even when the handler returns early. Defaults are 5 and 10 when the values
            // are missing.
            powerCycle = GetRegistryValueOrDefault(RegistryHive.LocalMachine, regKeyPath, "PowerCycle", 5, RegistryValueKind.DWord);
            userModeCount = GetRegistryValueOrDefault(RegistryHive.LocalMachine, regKeyPath, "UserModeCount", 10, RegistryValueKind.DWord);

            var result = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "InstallerPending");
            if (result == null)
            {
                Console.WriteLine("There is no InstallerPending item in registry.");
                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] There is no InstallerPending item in registry.");
                return;
            }
            // The (int) cast expects a DWORD value. Any nonzero value skips the rest of the
            // handler.
            installerPending = (int)result;
            Console.WriteLine($"installerPending: {installerPending}");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] installerPending: {installerPending}");

            if (installerPending == 0)
            {
                // Stopping the watcher, removing this handler and nulling the field makes the
                // post-install work run from this watcher only once. A later null check then
                // treats the watcher as gone.
                if (registryWatcher != null)
                {
                    registryWatcher.Stop();
                    registryWatcher.RegistryKeyChangeEvent -= OnRegistryKeyEventChanged;
                    registryWatcher.Dispose();
                    registryWatcher = null;
                }

                // The notifier is started only when no process with that name is running, so
                // repeated triggers do not spawn duplicates. A failed launch is only logged and
                // the check continues.
                if (!Cmd.FindProcess("ZalriNexNotifier"))
                {
                    var path = new DirectoryInfo(SERVICEFOLDER).FullName;
                    var fileName = path + @"\ZalriNexNotifier.exe";
                    var isSuccess = WinAPI_Interop.CreateProcess(fileName);
                    if (isSuccess == false)
                    {
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Launch ZalriNexNotifier in OnRegistryKeyEventChanged() failed.");
                    }
                    else
                    {
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Launch ZalriNexNotifier in OnRegistryKeyEventChanged() successfully.");
                    }
                }

                // The check proceeds only from None. Setting Checking at once keeps a second
                // trigger from starting a parallel check until some path resets it to None.
                if (switchState == SwitchState.None)
                {
                    switchState = SwitchState.Checking;

                    // Each manager is created lazily and reused if already present. All three
                    // exist before RegisterForNotifications is called.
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

                    string manufacturer;
                    // When the ignore flag is set, the manufacturer and SSID table check is
                    // skipped entirely and the SSID comes from GetSsidForTest instead.
                    bool ignore = IgnoreSystemManufacturerAndSsid();
                    if (false == ignore)
                    {
                        GetSystemManufacturerAndSsid(out manufacturer, out hostSsid);

                        // Both conditions must hold: the manufacturer must contain "torritix"
                        // (case-insensitive through ToLower) and the SSID must be in
                        // SsidSetting.SSIDs.
                        if (false == manufacturer.ToLower().Contains("torritix") ||
                            Array.IndexOf(SsidSetting.SSIDs, hostSsid) == -1)
                        {
                            // On a mismatch the state goes back to None and the handler returns.
                            // That also skips the RecoveryEnable check further down.
                            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The manufacturer of host is not \"Torritix\" or SSID excludes from table. Do nothing.");
                            Console.WriteLine("The manufacturer of host is not \"Torritix\" or SSID excludes from table. Do nothing.");
                            switchState = SwitchState.None;
                            return;
                        }
                    }
                    else
                    {
                        GetSsidForTest(out hostSsid);
                    }

                    // Registry setup and radio sync run before module detection, so they happen
                    // even when no interface is found.
                    AddRegistryKey();
                    SyncRadioStateToUserAirPlane();

                    object interfaceOrId;
                    // GetModuleMode reports the mode and hands back an object whose type depends
                    // on it. The MBIM branches cast it to IMbnInterface, and the RmNet branch
                    // reads it as a string id.
                    moduleMode = GetModuleMode(out interfaceOrId, null);
                    if (moduleMode == ModuleMode.Unknown)
                    {
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Got no m_MbnInterface.");
                        Console.WriteLine("Got no m_MbnInterface.");
                        switchState = SwitchState.None;                        
                    }
                    else if (moduleMode == ModuleMode.Mbim || moduleMode == ModuleMode.MbimIot)
                    {
                        m_MbnInterface = (IMbnInterface)interfaceOrId;
                        try
                        {
                            // The readiness polling runs on a new thread so this registry callback
                            // returns quickly. The surrounding catch only sees failures in
                            // creating or starting the thread. Exceptions inside the timer
                            // callback go through the EndCheckOnException wrapper instead.
                            new Thread(() =>
                            {
                                // Switching to MBIM turns QMI off. Any open QMI handle is
                                // disconnected and zeroed so it is not disconnected a second time.
                                useQMI = false;
                                if (_handle != IntPtr.Zero)
                                {
                                    QMI.Disconnect(_handle);
                                    _handle = IntPtr.Zero;
                                }

                                // The shared timer is stopped and the previous handler detached
                                // before a new one is attached. Otherwise two handlers could fire
                                // on each tick.
                                timer.Stop();
                                if (timerHandler != null)
                                {
                                    timer.Elapsed -= timerHandler;
                                }

                                // State is checked again on the new thread, because it may have
                                // left Checking between the thread being started and this point.
                                if (switchState == SwitchState.Checking)
                                {
                                    timerCount = 0;
                                    // Each tick is 3000 ms and re-arms itself manually. timerCount
                                    // starts at 0, and ticks seeing counts 0 to 19 poll. The tick
                                    // that sees 20 gives up, so about 21 ticks (roughly 63 s) pass
                                    // before the state returns to None.
                                    timer.Interval = 3000;
                                    timerHandler = EndCheckOnException(new System.Timers.ElapsedEventHandler((send, ev) =>
                                    {
                                        Console.WriteLine("timer on elapsed....");
                                        if (timerCount++ >= 20)  //60s, Max time for function IsAtCmdReady() period
                                        {
                                            Console.WriteLine("Cannot get ready. Stop timer.");
                                            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Cannot get ready. Stop timer.");
                                            timer.Stop();
                                            timer.Elapsed -= timerHandler;
                                            switchState = SwitchState.None;
                                            return;
                                        }

                                        // Issue: After AE server change SAR mode to default, 0x1FF may keep for long time, will cause CallaRex cannot switch automatically.
                                        // Handle: Let CallaRex process 0x1FF by itself, do not check UsbDeviceProperty, so modify function "IsATReady()".
                                        if (IsAtCmdReady())
                                        {
                                            timer.Stop();
                                            timer.Elapsed -= timerHandler;
                                            Console.WriteLine("OnRegistryKeyEventChanged(): It is ready to check image switching.");
                                            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] OnRegistryKeyEventChanged(): It is ready to check image switching.");
                                            
                                            // DisableIoT is given the host SSID before the version
                                            // comparison, so it runs even if the check below ends
                                            // the cycle.
                                            DisableIoT(hostSsid);

                                            // It will be v03.01.01.04.PCIOT, need check the version in TESTPROFILE#0:1.txt to
                                            // decide to switch or not.
                                            var currentVersion = GetCurrentVersion();
                                            // Returning here leaves FCC unlock, test-profile
                                            // deletion, image switching and the PC-info timer all
                                            // undone for this cycle.
                                            if (!HasSamePcIotType(currentVersion, hostSsid))
                                            {
                                                switchState = SwitchState.None;
                                                Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                                                Util.WriteLog("===================================== END =====================================" + Environment.NewLine);
                                                return;
                                            }

                                            // FCC unlock always comes before profile deletion and
                                            // image switching on this path.
                                            FccUnlock();

                                            // We have to check DeleteProfile via OnRegistryKeyEventChanged() and remove it here.
                                            //The registry "Testprofile_Delete_Counter" needs to add number in mbim_server_service.reg file when installation is done.
                                            var testProfileDeleteCounter = GetRegistryValueOrDefault(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Delete_Counter", 0, RegistryValueKind.DWord);
                                            // The counter defaults to 0 when missing, which goes
                                            // straight to image switching. When it is nonzero, a
                                            // DeleteTestProfile result of 1 ends the cycle without
                                            // switching, and any other result proceeds to switch.
                                            if (testProfileDeleteCounter != 0)
                                            {
                                                if (DeleteTestProfile() == 1)
                                                {
                                                    switchState = SwitchState.None;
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

                                            // ImageSwitching may leave switchState other than
                                            // None. Follow-up work happens only when it has
                                            // returned to None.
                                            if (switchState == SwitchState.None)
                                            {
                                                if (needToRebootForLocSensor)
                                                {
                                                    // The flag is cleared before the reset command is
                                                    // sent, so the module reset is issued once per
                                                    // request rather than on every completed cycle.
                                                    needToRebootForLocSensor = false;
                                                    executeATCmd("at*breset", true);  //restart RallaNex
                                                }
                                                else
                                                {
                                                    // A running PC-info timer is stopped and its handler
                                                    // removed before a new one is attached, so only one
                                                    // handler fires. CheckPcInfo(true) runs once
                                                    // immediately, and the timer then repeats it every
                                                    // 60000 ms with AutoReset on.
                                                    if (pcinfoTimer.Enabled)
                                                    {
                                                        pcinfoTimer.Stop();
                                                        pcinfoTimer.Elapsed -= pcinfoTimerHandler;
                                                    }
                                                    CheckPcInfo(true); //initialized the "0x%08x" (except "keepPCIoT")
                                                    pcinfoTimer.Interval = 60000;
                                                    pcinfoTimerHandler = new System.Timers.ElapsedEventHandler(
                                                    (obj, arg) => OnPcInfoTimerElapsed(obj, arg, "OnRegistryKeyEventChanged()"));
                                                    pcinfoTimer.Elapsed += pcinfoTimerHandler;
                                                    pcinfoTimer.AutoReset = true;
                                                    pcinfoTimer.Enabled = true;
                                                }
                                            }
                                        }
                                        else if (!getOnRemoval)
                                        {
                                            // When not ready and getOnRemoval is false, the
                                            // one-shot timer is re-armed for another 3 s. When
                                            // getOnRemoval is true, polling stops and switchState
                                            // is left as it is.
                                            timer.Start();
                                        }
                                    }));
                                    timer.Elapsed += timerHandler;
                                    // With AutoReset false, each Start yields exactly one tick.
                                    // Setting Enabled schedules the first readiness poll 3 s after
                                    // this point.
                                    timer.AutoReset = false;
                                    timer.Enabled = true;
                                }
                            }).Start();
                        }
                        catch (Exception ex)
                        {
                            // Only failures to create or start the polling thread arrive here.
                            // They are logged and the state returns to None.
                            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] " + ParseExceptionCode(ex));
                            Console.WriteLine(ParseExceptionCode(ex));
                            switchState = SwitchState.None;
                        }
                    }
                    else if (moduleMode == ModuleMode.RmNet)
                    {
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Got RMNET Interface. Switch to MBIM.");
                        Console.WriteLine("Got RMNET Interface. Switch to MBIM.");
                        // The RmNet branch converts the interface to MBIM by its string id and
                        // resets the state right away. No readiness polling is started for this
                        // mode.
                        SetRmnetToMbim(interfaceOrId as string);
                        switchState = SwitchState.None;
                    }

                    // The recovery check runs right after the polling thread is launched, without
                    // waiting for it. RecoveryEnable must be the string "1". A missing value or
                    // any other string only logs that the check is skipped.
                    var recoveryEnable = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "RecoveryEnable");
                    if (recoveryEnable != null)
                    {
                        if (((string)recoveryEnable).CompareTo("1") == 0)
                        {
                            Util.WriteRecoverMonitorLog($"[{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] \"RecoveryEnable\" is 1, trigger Recovery Check.");
                            // The running flag is set before the thread starts, so
                            // recoverMonitorLoop sees it as soon as it begins. As a background
                            // thread it does not keep the process alive on shutdown.
                            _isRecoverMonitorThreadRunning = true;
                            Util.WriteRecoverMonitorLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Create Recover Monitor thread from OnRegistryKeyEventChanged.");
                            recoverMonitorThread = new Thread(recoverMonitorLoop)
                            {
                                IsBackground = true
                            };
                            recoverMonitorThread.Start();
                        }
                        else
                        {
                            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] \"RecoveryEnable\" not 1, Ignore Recovery Check.");
                        }
                    }
                    else
                    {
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] \"RecoveryEnable\" not found, Ignore Recovery Check.");
                    }
                }
            }            
        }

        //Solution for resume issue
        private void OnEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            // Only Kernel-Power entries with instance ids 507 (resume) and 506 (suspend) are
            // handled. Every other log entry is ignored.
            if (e.Entry.Source == "Microsoft-Windows-Kernel-Power")
            {
                if (e.Entry.InstanceId == 507 || e.Entry.InstanceId == 506)
                {
                    Console.WriteLine($"Event ID: {e.Entry.InstanceId} - Kernel-Power Event Detected.");
                    Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Event ID: {e.Entry.InstanceId} - Kernel-Power Event Detected.");

                    try
                    {
                        if (e.Entry.InstanceId == 507)      //Resume
                        {
                            string reason = null;
                            if (e.Entry.ReplacementStrings != null && e.Entry.ReplacementStrings.Length > 0)
                            {
                                // The resume reason is read from the tenth replacement string, and
                                // its value "25" is routed to the hibernate path.
                                reason = e.Entry.ReplacementStrings[9];
                                Console.WriteLine("Reason: " + reason);
                                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Reason: " + reason);
                                if (reason.CompareTo("25") != 0)
                                {
                                    //Reason 25 is entering hibernate. We don't do anything for hibernate.
                                    //When resume, the value has already been cleared.

                                    if(!powerCycleCheck)
                                    {
                                        powerCycleCheck = true;
                                        powerCycle = GetRegistryValueOrDefault(RegistryHive.LocalMachine, regKeyPath, "PowerCycle", 5, RegistryValueKind.DWord);
                                        userModeCount = GetRegistryValueOrDefault(RegistryHive.LocalMachine, regKeyPath, "UserModeCount", 10, RegistryValueKind.DWord);

                                        var result = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Suspend");
                                        // The Suspend flag is written only by the suspend branch
                                        // below. Without it this resume has no recorded suspend,
                                        // so nothing is counted.
                                        if (result == null)
                                        {
                                            Console.WriteLine($"No suspend record in registry. Don't count this time.");
                                            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] No suspend record in registry. Don't count this time.");
                                        }
                                        else
                                        {
                                            if ((int)result == 1)
                                            {
                                                // Both counters decrement only while positive, so
                                                // neither drops below zero, and each new value is
                                                // written back to the registry. For example,
                                                // PowerCycle 5 and UserModeCount 1 become 4 and 0.
                                                if (powerCycle > 0)
                                                {
                                                    powerCycle--;
                                                    SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "PowerCycle", powerCycle, RegistryValueKind.DWord);
                                                }

                                                if (userModeCount > 0)
                                                {
                                                    userModeCount--;
                                                    SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "UserModeCount", userModeCount, RegistryValueKind.DWord);
                                                    // When UserModeCount reaches 0, the listener is
                                                    // disabled, unhooked, disposed and nulled, so no
                                                    // further Kernel-Power entries reach this handler.
                                                    if (userModeCount <= 0)
                                                    {
                                                        eventLogListener.EnableRaisingEvents = false;
                                                        eventLogListener.EntryWritten -= OnEntryWritten;
                                                        eventLogListener.Dispose();
                                                        eventLogListener = null;
                                                    }
                                                }

                                                Console.WriteLine($"Suspend/Resume cycle completely. Power cycle: {powerCycle}, UserMode count: {userModeCount}");
                                                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Suspend/Resume cycle completely. Power cycle: {powerCycle}, UserMode count: {userModeCount}");
                                            }
                                            else
                                            {
                                                Console.WriteLine($"Suspend flag is not 1. Don't count this time.");
                                                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Suspend flag is not 1. Power cycle: {powerCycle}, UserMode count: {userModeCount}");
                                            }

                                            // The flag is deleted after it has been read, whether
                                            // it held 1 or not, so the next resume counts only
                                            // after a fresh suspend entry writes it again.
                                            DelRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Suspend");
                                        }
                                    }                                    
                                }
                                else
                                {
                                    Console.WriteLine("The Reason: " + reason + " of exiting is for Hibernate, this is handled by OnPowerEvent.");
                                    Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The Reason: " + reason + " of exiting is for Hibernate, this is handled by OnPowerEvent.");
                                }
                            }
                        }
                        else if (e.Entry.InstanceId == 506)  //Suspend
                        {
                            // For suspend, the reason comes from the first replacement string. The
                            // value "20" is left to the hibernate path.
                            String reason = e.Entry.ReplacementStrings[0];
                            Console.WriteLine("Reason: " + reason);
                            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Reason: " + reason);
                            if (reason.CompareTo("20") != 0)
                            {
                                //Reason 20 is entering hibernate. We don't do anything for hibernate.
                                powerCycleCheck = false;

                                // Resetting powerCycleCheck and writing Suspend=1 arm the next 507
                                // entry to count exactly one cycle.
                                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Suspend", 1, RegistryValueKind.DWord);
                            }
                            else
                            {
                                Console.WriteLine("The Reason: " + reason + " of entering is for Hibernate, this is handled by OnPowerEvent.");
                                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The Reason: " + reason + " of entering is for Hibernate, this is handled by OnPowerEvent.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception during entry handling is logged with its message and stack
                        // trace and then swallowed, so the event-log callback itself does not
                        // throw.
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] " + ex.Message);
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] " + ex.StackTrace);
                        Console.WriteLine(ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }
                }
            }
        }
    }
}
