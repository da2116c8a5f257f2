/*
 * Handles Windows power broadcasts for the service. On suspend it writes a Suspend flag to the
 * registry and stops the periodic timers. On automatic resume it counts completed suspend/resume
 * cycles in registry counters and, if no check is already running, restarts the modem image-switch
 * check. Everything runs on fields of the partial class (switchState, powerCycleCheck, timer,
 * pcinfoTimer, the MBN managers), and the module mode picks the path: MBIM modules get a
 * background thread that polls AT readiness on a one-shot 3-second timer before image switching,
 * while RmNet modules are switched to MBIM directly. Exceptions are logged and swallowed, and the
 * base result is returned.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Management;
using static MbnApi.MBIM_ACTIVATION_STATE;
using System.Runtime.ExceptionServices;
using static PrivaLor.Utility.QMI;

using Microsoft.Win32;

using PrivaLor.Utility;
using wmiFunctions;

namespace PrivaLor
{
    public partial class ZalriNex : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Every exit, including the early returns in the installer-pending and host-check
        /// branches, returns base.OnPowerEvent, so nothing decided here changes the result reported
        /// to the service controller.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Console.WriteLine("OnPowerEvent: " + powerStatus.ToString() + ", switchState: " + switchState.ToString());
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] OnPowerEvent: " + powerStatus.ToString() + ", switchState: " + switchState.ToString());

            try
            {
                //System sleep
                if (powerStatus == PowerBroadcastStatus.Suspend)
                {
                    Console.WriteLine("System is going to sleep.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] System is going to sleep.");
                    // Clearing powerCycleCheck lets the next ResumeAutomatic run the counting
                    // block once. The resume path sets it back to true, so a second resume without
                    // a suspend in between skips that block.
                    powerCycleCheck = false;
                    // The resume path checks this value before it decrements the counters. Keeping
                    // it in the registry rather than in a field means it survives a service
                    // restart between suspend and resume.
                    SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Suspend", 1, RegistryValueKind.DWord);

                    // A handler is detached only when its timer is enabled. A timer that has
                    // already stopped keeps its Elapsed subscription until the resume path removes
                    // it before attaching a new handler.
                    if (timer.Enabled)
                    {
                        timer.Stop();
                        if (timerHandler != null)
                        {
                            timer.Elapsed -= timerHandler;
                        }
                    }

                    if (pcinfoTimer.Enabled)
                    {
                        pcinfoTimer.Stop();
                        if (pcinfoTimerHandler != null)
                        {
                            pcinfoTimer.Elapsed -= pcinfoTimerHandler;
                        }
                    }
                }
                //system wake up
                else if (powerStatus == PowerBroadcastStatus.ResumeAutomatic)
                {
                    Console.WriteLine("System resumed from sleep.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] System resumed from sleep.");
                    // powerCycleCheck limits cycle counting and the notifier launch to one pass
                    // per suspend, even if more resume broadcasts arrive.
                    if (!powerCycleCheck)
                    {
                        powerCycleCheck = true;
                        // If a value is missing, the defaults apply: 5 power cycles and 10
                        // user-mode resumes.
                        powerCycle = GetRegistryValueOrDefault<int>(RegistryHive.LocalMachine, regKeyPath, "PowerCycle", 5, RegistryValueKind.DWord);
                        userModeCount = GetRegistryValueOrDefault<int>(RegistryHive.LocalMachine, regKeyPath, "UserModeCount", 10, RegistryValueKind.DWord);

                        object suspendObj = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Suspend");

                        if (suspendObj == null)
                        {
                            Console.WriteLine("No suspend record in registry. Don't count this time.");
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No suspend record in registry. Don't count this time.");
                        }
                        else
                        {
                            // The cast assumes the value was stored as a DWord, as the suspend
                            // path writes it. A value of another kind throws here, and the outer
                            // catch logs it and ends handling for this event.
                            int suspend = (int)suspendObj;

                            if (suspend == 1)
                            {
                                // Both counters stop at zero. For example, PowerCycle 1 becomes 0
                                // on the next counted resume, and later resumes leave it at 0
                                // without writing to the registry.
                                if (powerCycle > 0)
                                {
                                    powerCycle--;
                                    SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "PowerCycle", powerCycle, RegistryValueKind.DWord);
                                }

                                // Starting from the default of 10, the tenth counted resume brings
                                // UserModeCount to 0 and tears down the event log listener. Later
                                // resumes skip this block, so the listener is not touched again
                                // after it is set to null.
                                if (userModeCount > 0)
                                {
                                    userModeCount--;
                                    SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "UserModeCount", userModeCount, RegistryValueKind.DWord);

                                    //WWAN SvcEvent is closed after count 10
                                    if (userModeCount <= 0)
                                    {
                                        eventLogListener.EnableRaisingEvents = false;
                                        // Removing a newly created delegate works because delegate
                                        // removal matches by target and method, not by instance.
                                        eventLogListener.EntryWritten -= new EntryWrittenEventHandler(OnEntryWritten);
                                        eventLogListener.Dispose();
                                        eventLogListener = null;
                                    }
                                }

                                Console.WriteLine(string.Format("Suspend/Resume cycle completely. Power cycle: {0}, UserMode count: {1}", powerCycle, userModeCount));
                                Util.WriteLog(string.Format("[{0}] Suspend/Resume cycle completely. Power cycle: {1}, UserMode count: {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), powerCycle, userModeCount));
                            }
                            else
                            {
                                Console.WriteLine("Suspend flag is not 1. Don't count this time.");
                                Util.WriteLog(string.Format("[{0}] Suspend flag is not 1. Power cycle: {1}, UserMode count: {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), powerCycle, userModeCount));
                            }

                            // The flag is deleted after every read, whether it was 1 or not. A
                            // later resume with no fresh suspend then finds no record and is not
                            // counted.
                            DelRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Suspend");
                        }

                        // The notifier is started from the service folder only when no process of
                        // that name is running. Success or failure is only logged and does not
                        // change the rest of the resume handling.
                        if(!Cmd.FindProcess("ZalriNexNotifier"))
                        {
                            bool ret = WinAPI_Interop.CreateProcess(new DirectoryInfo(SERVICEFOLDER).FullName + @"\ZalriNexNotifier.exe");
                            if (ret)
                            {
                                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Launch ZalriNexNotifier in OnPowerEvent() successfully.");
                            }
                            else
                            {
                                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Launch ZalriNexNotifier in OnPowerEvent() failed.");
                            }
                        }
                    }

                    // Only None or Switching starts a new check. Any other state, such as Checking
                    // while a poll is underway, skips the block, so repeated resumes do not start
                    // polling in parallel.
                    if (switchState == SwitchState.None || switchState == SwitchState.Switching)
                    {
                        if (switchState == SwitchState.Switching)
                        {
                            // A resume that arrives while a switch is in progress records
                            // DowngradeCount 1, both in the field and in the registry.
                            downgradeCount = 1;
                            SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "DowngradeCount", downgradeCount, RegistryValueKind.DWord);
                        }

                        // The state becomes Checking before the managers and the poll thread are
                        // set up. The thread and its timer callback go on only while the state is
                        // still Checking.
                        switchState = SwitchState.Checking;

                        // Each MBN manager is created once and then reused on later resumes.
                        // RegisterForNotifications runs only after all three exist.
                        if (m_MbnInterfaceManager == null)
                            m_MbnInterfaceManager = new MbnApi.MbnInterfaceManager();

                        if (m_MbnDeviceServicesManager == null)
                            m_MbnDeviceServicesManager = new MbnApi.MbnDeviceServicesManager();

                        if (m_MbnConnectionManager == null)
                            m_MbnConnectionManager = new MbnApi.MbnConnectionManager();

                        RegisterForNotifications();

                        object installerPendingObj = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "InstallerPending");

                        if (installerPendingObj == null)
                        {
                            Console.WriteLine("There is no InstallerPending item in registry.");
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] There is no InstallerPending item in registry.");
                        }
                        else
                        {
                            // Like the Suspend value, this cast expects a DWord. A cast failure is
                            // caught by the outer handler, which ends this resume's check with
                            // switchState still Checking.
                            installerPending = (int)installerPendingObj;

                            Console.WriteLine(string.Format("installerPending: {0}", installerPending));
                            Util.WriteLog(string.Format("[{0}] installerPending: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), installerPending));

                            // When the value is 1, the registry watcher is restarted or created,
                            // the state returns to None, and this resume skips the host check and
                            // image switching. If setting up the watcher throws, the error is
                            // logged and execution falls through to the host check.
                            if (installerPending == 1)
                            {
                                try
                                {
                                    if (registryWatcher != null)
                                    {
                                        // Calling Stop then Start restarts the existing watcher,
                                        // so its change handler is not subscribed a second time.
                                        registryWatcher.Stop();
                                        registryWatcher.Start();
                                    }
                                    else
                                    {
                                        registryWatcher = new RegistryWatcher(Registry.LocalMachine, @"SYSTEM\\CurrentControlSet\\Control\\Pelnolin\\ZalriNex");
                                        registryWatcher.RegistryKeyChangeEvent += OnRegistryKeyEventChanged;
                                        registryWatcher.Start();
                                    }
                                    switchState = SwitchState.None;
                                    return base.OnPowerEvent(powerStatus);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e.Message);
                                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.Message);
                                }
                            }
                        }

                        // The host check requires a manufacturer containing "torritix",
                        // case-insensitive, and a system ID listed in SsidSetting.SSIDs. If either
                        // fails, the switch is abandoned and the state goes back to None.
                        if (!IgnoreSystemManufacturerAndSsid())
                        {
                            //Torritix host checking
                            string computerManufacturer;
                            // hostSsid is a field, so the timer callback on the poll thread later
                            // reads the same value in DisableIoT and HasSamePcIotType.
                            GetSystemManufacturerAndSsid(out computerManufacturer, out hostSsid);
                            if (!computerManufacturer.ToLower().Contains("torritix") || Array.IndexOf(SsidSetting.SSIDs, hostSsid) == -1)
                            {
                                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The manufacturer of host is not \"Torritix\" or SSID excludes from table. Do nothing.");
                                Console.WriteLine("The manufacturer of host is not \"Torritix\" or SSID excludes from table. Do nothing.");
                                switchState = SwitchState.None;
                                return base.OnPowerEvent(powerStatus);
                            }
                        }
                        else
                        {
                            // When the manufacturer and SSID check is skipped, hostSsid comes from
                            // GetSsidForTest instead, so later steps still have a value.
                            GetSsidForTest(out hostSsid);
                        }

                        // These two calls run only after the host check has passed or been
                        // skipped. A rejected host returns before reaching them.
                        AddRegistryKey();
                        SyncRadioStateToUserAirPlane();

                        object interfaceOrId;
                        // GetModuleMode also returns, through the out parameter, an object whose
                        // type depends on the mode. The branches below cast it to IMbnInterface
                        // for Mbim and MbimIot, and read it as a string for RmNet.
                        moduleMode = GetModuleMode(out interfaceOrId, null);
                      
                        // With no usable interface the state goes back to None, so the next resume
                        // can try again.
                        if (moduleMode == ModuleMode.Unknown)
                        {
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Got no m_MbnInterface.");
                            Console.WriteLine("Got no m_MbnInterface.");
                            switchState = SwitchState.None;
                        }
                        else if (moduleMode == ModuleMode.Mbim || moduleMode == ModuleMode.MbimIot)
                        {
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] OnPowerEvent: Got m_MbnInterface");
                            m_MbnInterface = (MbnApi.IMbnInterface)interfaceOrId;
                            try
                            {
                                // The work moves to a new thread, so OnPowerEvent returns without
                                // waiting for the modem. The surrounding try/catch covers only
                                // creating and starting the thread, not exceptions raised inside
                                // its body.
                                new Thread(new ThreadStart(() => {
                                    // QMI use is switched off and any open handle is disconnected
                                    // before MBIM polling starts. Zeroing the handle keeps a later
                                    // pass from disconnecting it again.
                                    useQMI = false;
                                    if (_handle != IntPtr.Zero)
                                    {
                                        Utility.QMI.Disconnect(_handle);
                                        _handle = IntPtr.Zero;
                                    }

                                    timer.Stop();
                                    if (null != timerHandler)
                                    {
                                        timer.Elapsed -= timerHandler;
                                    }

                                    // The state is checked again on the thread, because it may
                                    // have changed after the thread was created. If it is no
                                    // longer Checking, no timer is armed.
                                    if (switchState == SwitchState.Checking)
                                    {
                                        timerCount = 0;
                                        // The timer fires every 3 seconds. Together with the
                                        // counter test below, about 20 readiness checks run,
                                        // roughly one minute, before polling gives up.
                                        timer.Interval = 3 * 1000;
                                        timerHandler = EndCheckOnException((sender, e) =>
                                        {
                                            Console.WriteLine("timer on elapsed....");
                                            // Trace: the first callback sees 0 (0 >= 20 is false),
                                            // and the twenty-first sees 20 and gives up. Callbacks
                                            // 1 through 20 therefore each check readiness once.
                                            if (timerCount++ >= 20)
                                            {
                                                Console.WriteLine("Cannot get ready. Stop timer.");
                                                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot get ready. Stop timer.");
                                                timer.Stop();
                                                // The handler unsubscribes itself, so a timer that
                                                // is restarted later does not call this stale
                                                // closure.
                                                timer.Elapsed -= timerHandler;
                                                switchState = SwitchState.None;
                                                return;
                                            }
                                            else
                                            {
                                                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] OnPowerEvent: IsAtCmdReady()");
                                                if (IsAtCmdReady())
                                                {
                                                    timer.Stop();
                                                    timer.Elapsed -= timerHandler;

                                                    Console.WriteLine("OnPowerEvent.ResumeAutomatic(): It is ready to check image switching.");
                                                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] OnPowerEvent.ResumeAutomatic(): It is ready to check image switching.");

                                                    DisableIoT(hostSsid);
                                                    string currentVersion = GetCurrentVersion();

                                                    // If the PC and IoT types do not match, the check
                                                    // ends with the state back to None, and neither FCC
                                                    // unlock nor image switching runs.
                                                    if (!HasSamePcIotType(currentVersion, hostSsid))
                                                    {
                                                        switchState = SwitchState.None;
                                                        Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                                                        Util.WriteLog("===================================== END =====================================" + Environment.NewLine);
                                                        return;
                                                    }

                                                    // FCC unlock before image switching
                                                    FccUnlock();

                                                    // A nonzero counter deletes the test profile first.
                                                    // A result of 1 ends the check with state None and
                                                    // no image switching; any other result still goes on
                                                    // to ImageSwitching.
                                                    if (GetRegistryValueOrDefault<int>(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Delete_Counter", 0, RegistryValueKind.DWord) != 0)
                                                    {
                                                        int iRet = DeleteTestProfile();
                                                        if (1 == iRet)
                                                        {
                                                            switchState = SwitchState.None;
                                                            return;
                                                        }
                                                        ImageSwitching();
                                                    }
                                                    else
                                                    {
                                                        ImageSwitching();
                                                    }

                                                    // The follow-up steps run only if ImageSwitching
                                                    // leaves the state at None. If it leaves any other
                                                    // state, nothing more happens in this callback.
                                                    if (switchState == SwitchState.None)
                                                    {
                                                        // The flag is cleared before the reset AT command is
                                                        // sent, so the reset is requested only once. The
                                                        // PC-info timer is not started on this path.
                                                        if (needToRebootForLocSensor)
                                                        {
                                                            needToRebootForLocSensor = false;
                                                            executeATCmd("at*breset", true);
                                                            return;
                                                        }

                                                        // The previous PC-info handler is removed before a
                                                        // new one is assigned, which leaves exactly one
                                                        // subscription when the timer is re-enabled.
                                                        if (pcinfoTimer.Enabled)
                                                        {
                                                            pcinfoTimer.Stop();
                                                            pcinfoTimer.Elapsed -= pcinfoTimerHandler;
                                                        }

                                                        // CheckPcInfo runs once right away. After that the
                                                        // timer repeats the check every 60 seconds, because
                                                        // AutoReset is true.
                                                        CheckPcInfo(true);
                                                        pcinfoTimer.Interval = 60 * 1000;
                                                        pcinfoTimerHandler = (obj, arg) => { OnPcInfoTimerElapsed(obj, arg, "OnPowerEvent()"); };
                                                        pcinfoTimer.Elapsed += pcinfoTimerHandler;
                                                        pcinfoTimer.AutoReset = true;
                                                        pcinfoTimer.Enabled = true;
                                                    }
                                                }
                                                else
                                                {
                                                    // Because AutoReset is false, the timer has to be
                                                    // restarted by hand for the next poll. When
                                                    // getOnRemoval is set, polling simply stops, and
                                                    // switchState stays Checking.
                                                    if (!getOnRemoval)
                                                        timer.Start();
                                                    else
                                                        return;
                                                }
                                            }
                                        });

                                        timer.Elapsed += timerHandler;
                                        // As a one-shot timer, each callback finishes before the
                                        // next can be scheduled, and the callback itself decides
                                        // whether to restart polling.
                                        timer.AutoReset = false;
                                        timer.Enabled = true;
                                    }
                                })).Start();
                            }
                            catch (Exception ex)
                            {
                                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ParseExceptionCode(ex));
                                Console.WriteLine(ParseExceptionCode(ex));
                                switchState = SwitchState.None;
                            }
                        }
                        else if (moduleMode == ModuleMode.RmNet)
                        {
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Got RMNET Interface. Switch to MBIM.");
                            Console.WriteLine("Got RMNET Interface. Switch to MBIM.");
                            // The cast with "as" yields null if the out value is not a string. The
                            // state returns to None right away, without any polling.
                            SetRmnetToMbim(interfaceOrId as string);
                            switchState = SwitchState.None;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The message and the stack trace are both logged, and execution then falls
                // through to the base call, so a failed resume does not fault the power event.
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.StackTrace);
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }

            return base.OnPowerEvent(powerStatus);
        }
    }
}
