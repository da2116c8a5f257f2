/*
 * Reacts to mobile broadband interface events, and for ready-state changes drives the module
 * through a check, an image switch or the follow-up after a flash. ProcessOnReadyStateChange logs
 * each event and drops it while switching, on an arrival in failure or off state, or on a SIM
 * removal. Otherwise it checks the host and the module mode, and hands MBIM modules to a
 * background thread that installs one polling handler on the shared timer. All loops share timer,
 * timerHandler and timerCount, so each one stops the timer and detaches the current handler before
 * timerHandler is replaced. switchState, getOnArrival and getOnRemoval carry progress between
 * events and ticks, while the registration and radio handlers only log.
 */
using Microsoft.Win32;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        /// <summary>
        /// Handles one ready-state event. It returns early for ignored states; otherwise it sets up
        /// a timer-driven loop whose ticks do the real work after this method has returned, so the
        /// try below sees none of their exceptions.
        /// </summary>
        private void ProcessOnReadyStateChange(MbnApi.IMbnInterface intface)
        {
            // Logs switchState, the reported state and the arrival flag before any filtering, so
            // every event, even an ignored one, leaves a trace.
            Console.WriteLine(string.Format("ProcessOnReadyStateChange switchState: {0}, state: {1}, getOnArrival: {2}", switchState.ToString(), intface.GetReadyState().ToString(), getOnArrival));
            Utility.Util.WriteLog(string.Format("[{0}] ProcessOnReadyStateChange ***** switchState: {1}, state: {2}, getOnArrival: {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), switchState.ToString(), intface.GetReadyState().ToString(), getOnArrival));

            // The state is read once more here, and this value drives both the message switch and
            // every later decision in the method.
            var state = intface.GetReadyState();
            // Stored before any early return, so the field holds the interface of the latest event
            // even when that event is ignored below.
            m_MbnInterface = intface;
            // Only writes a description of the state to console and log. A state not listed among
            // these eight falls through with no message; the real decisions come after the switch.
            switch (state)
            {
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_BAD_SIM:
                    Console.WriteLine("The SIM is invalid (PIN Unblock Key retrials have exceeded the limit).");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The SIM is invalid (PIN Unblock Key retrials have exceeded the limit).");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_DEVICE_BLOCKED:
                    Console.WriteLine("The device is blocked by a PIN or password which is preventing the device from initializing and registering onto the network.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The device is blocked by a PIN or password which is preventing the device from initializing and registering onto the network.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_DEVICE_LOCKED:
                    Console.WriteLine("The device is locked by a PIN or password which is preventing the device from initializing and registering onto the network.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The device is locked by a PIN or password which is preventing the device from initializing and registering onto the network.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_FAILURE:
                    Console.WriteLine("General device failure.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] General device failure.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_INITIALIZED:
                    Console.WriteLine("The card and stack is powered up and ready to be used for mobile broadband operations.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The card and stack is powered up and ready to be used for mobile broadband operations.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_NOT_ACTIVATED:
                    Console.WriteLine("The subscription is not activated.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The subscription is not activated.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_OFF:
                    Console.WriteLine("The mobile broadband device state is off.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The mobile broadband device state is off.");
                    break;
                case MbnApi.MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED:
                    Console.WriteLine("The SIM is not inserted.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The SIM is not inserted.");
                    break;
            }

            // Switching
            if (switchState == SwitchState.Switching)
            {
                // While an image switch is in progress every ready event is dropped here, before
                // the arrival flags are touched, so getOnArrival keeps its value for the event
                // after the switch.
                Console.WriteLine("It is switching now. ignore this event.");
                Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] It is switching now. ignore this event.");
                return;
            }

            // check module mode
            if (getOnArrival)
            {
                // On the first event after an arrival, failure and off return with getOnArrival
                // still set, so the next event is treated as the arrival one again; any other
                // state, a missing SIM included, goes on.
                if (state == MbnApi.MBN_READY_STATE.MBN_READY_STATE_FAILURE)
                {
                    Console.WriteLine("Cannot process anything since general device failure. Return and waitting for next OnReadyStateChange event.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot process anything since general device failure. Return and waitting for next OnReadyStateChange event.");
                    return;
                }
                else if (state == MbnApi.MBN_READY_STATE.MBN_READY_STATE_OFF)
                {
                    Console.WriteLine("MBIM device is off. Do nothing.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] MBIM device is off. Do nothing.");
                    return;
                }
                // Clearing both flags marks the arrival as consumed; getOnRemoval false is also
                // what lets the one-shot polling handlers below restart their timer.
                getOnArrival = false;
                getOnRemoval = false;
            }
            else
            {
                // Outside an arrival a missing SIM is ignored as well; for example
                // SIM_NOT_INSERTED returns here, while on arrival the same state would go on to
                // the host and mode checks.
                if (state == MbnApi.MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED)
                {
                    Console.WriteLine("SIM plug out. Do nothing.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] SIM plug out. Do nothing.");
                    return;
                }
                if (state == MbnApi.MBN_READY_STATE.MBN_READY_STATE_FAILURE)
                {
                    Console.WriteLine("Cannot process anything since general device failure. Return and waitting for next OnReadyStateChange event.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot process anything since general device failure. Return and waitting for next OnReadyStateChange event.");
                    return;
                }
                else if (state == MbnApi.MBN_READY_STATE.MBN_READY_STATE_OFF)
                {
                    Console.WriteLine("MBIM device is off. Do nothing.");
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] MBIM device is off. Do nothing.");
                    return;
                }
            }

            // A running timer means an earlier event's polling loop owns the module, and so does
            // a check whose handler stopped the timer and still works (Checking, or
            // Uninstalled_done after a flash). Starting another loop would register a second
            // handler on the same timer and run a second check beside it.
            if (!timer.Enabled && switchState != SwitchState.Checking && switchState != SwitchState.Uninstalled_done)
            {
                // If the host manufacturer is not supported or the SSID is not in the table, do nothing.
                if (!IgnoreSystemManufacturerAndSsid())
                {
                    // hostSsid is a field, filled here and later passed to DisableIoT and
                    // HasSamePcIotType by the check loop. The manufacturer test is a substring
                    // match on the lower-cased name, the SSID test an exact, case-sensitive match
                    // against SsidSetting.SSIDs; failing either ends the event with no state
                    // change.
                    GetSystemManufacturerAndSsid(out string deviceManufacturer, out hostSsid);
                    if (!deviceManufacturer.ToLower().Contains("torritix") || Array.IndexOf<string>(SsidSetting.SSIDs, hostSsid) == -1)
                    {
                        Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The manufacturer of host is not \"Torritix\" or SSID excludes from table. Do nothing.");
                        Console.WriteLine("The manufacturer of host is not \"Torritix\" or SSID excludes from table. Do nothing.");
                        return;
                    }
                }
                else
                {
                    // When the host check is skipped, the SSID still comes from GetSsidForTest, so
                    // the check loop has a hostSsid to work with.
                    GetSsidForTest(out hostSsid);
                }

                // Both run on every event that passes the gate, before the module mode is known,
                // so they also run for events that later end as Unknown.
                AddRegistryKey();
                SyncRadioStateToUserAirPlane();

                try
                {
                    bool launchIsSuccessed;
                    // The notifier is launched only when no process of that name is found. A
                    // failed launch is only logged and does not stop the event.
                    if (!Utility.Cmd.FindProcess("ZalriNexNotifier"))
                    {
                        // The executable path is built from SERVICEFOLDER resolved to a full path,
                        // so a relative folder setting still gives an absolute path.
                        launchIsSuccessed = WinAPI_Interop.CreateProcess(new DirectoryInfo(SERVICEFOLDER).FullName + @"\ZalriNexNotifier.exe");
                        if (launchIsSuccessed)
                            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Launch ZalriNexNotifier in ProcessOnReadyStateChange() successfully.");
                        else
                            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Launch ZalriNexNotifier in ProcessOnReadyStateChange() failed.");
                    }

                    // Besides the mode, GetModuleMode returns through rmnetIFGUID the interface
                    // identifier that only the RmNet branch below uses.
                    moduleMode = GetModuleMode(out object rmnetIFGUID, intface);
                    if (moduleMode == ModuleMode.Unknown)
                    {
                        Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Got no m_MbnInterface.");
                        Console.WriteLine("Got no m_MbnInterface.");
                        // Unknown resets switchState to None even if it held an uninstall state,
                        // so the next event starts from a fresh check.
                        switchState = SwitchState.None;
                        return;
                    }
                    else if (moduleMode == ModuleMode.Mbim || moduleMode == ModuleMode.MbimIot)
                    {
                        Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] ProcessOnReadyStateChange: Got m_MbnInterface");

                        // The MBIM work runs on a new thread, and nothing waits for it: this
                        // handler returns as soon as the thread is started.
                        var thread = new Thread(() =>
                        {
                            // useQMI is cleared for every MBIM event, so the post-reboot tick
                            // below takes the AT command path unless the flag is set again before
                            // that tick runs.
                            useQMI = false;

                            // Uninstalled without the OEM_Found flag counts as a finished flash:
                            // the user is notified and switchState moves to Uninstalled_done,
                            // which the readiness loop below turns into the post-reboot
                            // verification.
                            if ((switchState == SwitchState.Uninstalled) && ((matchedFound & MatchedFound.OEM_Found) != MatchedFound.OEM_Found))
                            {
                                if (fwUpdate.CompareTo(FACTORY) == 0)
                                {
                                    Console.WriteLine("Notify user single SKU update completed.");
                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user single SKU update completed.");
                                    Utility.Cmd.NotifyToast(Utility.Cmd.DownloadState.FACTORY_UPDATE_COMPLETED);
                                    factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FLASH SUCCESS");
                                    // Index 0 of factoryModeLog is its result slot, overwritten
                                    // with PASS here and with FAIL on a failed reset poll. The
                                    // flash line is appended first, and the file is written only
                                    // when canWriteFactoryModeLog is set.
                                    factoryModeLog[0] = "PASS";
                                    if (canWriteFactoryModeLog)
                                        Utility.Util.WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                                }
                                else
                                {
                                    Console.WriteLine("Notify user adapter boot up complete.");
                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user adapter boot up complete.");
                                    Utility.Cmd.NotifyToast(Utility.Cmd.DownloadState.REBOOTED);
                                }

                                switchState = SwitchState.Uninstalled_done;
                            }

                            // Clears whatever an earlier loop left: stops the timer, detaches its
                            // handler, closes an open QMI handle and zeroes the counter. Detaching
                            // must come before timerHandler is reassigned, since Elapsed -= uses
                            // the field and would miss the old handler once it points to the new
                            // one.
                            timer.Stop();
                            if (timerHandler != null)
                                timer.Elapsed -= timerHandler;
                            if (_handle != IntPtr.Zero)
                            {
                                Utility.QMI.Disconnect(_handle);
                                _handle = IntPtr.Zero;
                            }
                            timerCount = 0;

                            bool oempriinfo = false;
                            // Reaching here with Uninstalled means OEM_Found was set, because the
                            // other case became Uninstalled_done above. This branch polls every 30
                            // s with AutoReset on.
                            if (switchState == SwitchState.Uninstalled)
                            {
                                if ((matchedFound & MatchedFound.OEM_Found) == MatchedFound.OEM_Found)
                                {
                                    timerCount = 0;
                                    timer.Interval = 30000;
                                    // Each tick sends at*mgetoempriinfo=1 and looks for a line
                                    // that trims to "2". On that answer the timer stops, this
                                    // handler detaches and at*mdpver is sent with dpv; in FACTORY
                                    // mode the at*ucomp command follows and setUsbcomp is set.
                                    timerHandler = (sender, e) =>
                                    {
                                        var responses = executeATCmd("at*mgetoempriinfo=1", true);
                                        foreach (var s in responses)
                                            if (s.Trim().CompareTo("2") == 0)
                                            {
                                                Console.WriteLine("at*mgetoempriinfo=1 return 2. Reboot module.");
                                                Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] at*mgetoempriinfo=1 return 2. Reboot module.");

                                                timer.Stop();
                                                timer.Elapsed -= timerHandler;
                                                // Clearing matchedFound means a later Uninstalled
                                                // pass through the thread takes the completion
                                                // branch above instead of this OEM poll.
                                                matchedFound = MatchedFound.No_Found;
                                                executeATCmd("at*mdpver=\"" + dpv + "\"", true);

                                                if (fwUpdate.CompareTo(FACTORY) == 0)
                                                {
                                                    eventLog1.WriteEntry("Set to debug mode.", EventLogEntryType.Information, 2001);
                                                    executeATCmd("at*ucomp=1,1,101D", true);
                                                    setUsbcomp = true;
                                                }

                                                int? result = VersionCompare(currentVer, "00.00.04.03");
                                                if (result != null && result.Value < 0)
                                                {
                                                    // needToRebootForLocSensor is cleared before each
                                                    // at*breset in these loops, so the readiness loop
                                                    // will not send a second one for that flag.
                                                    needToRebootForLocSensor = false;
                                                    executeATCmd("at*breset", true);
                                                    return;
                                                }
                                                oempriinfo = true;
                                                break;
                                            }
                                        // if after 2 minutes, at*mgetoempriinfo=1 return value still is not 2, reboot module.
                                        if (timerCount++ >= 4 && !oempriinfo)
                                        {
                                            // The post-increment compares the old count: counts 0
                                            // to 3 on ticks one to four pass, so the fifth tick
                                            // without a "2" stops the loop, clears matchedFound
                                            // and sends at*breset, after at*ucomp in FACTORY mode.
                                            Console.WriteLine("After 2 minutes, at*mgetoempriinfo=1 return value still is not 2. Reboot module.");
                                            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] After 2 minutes, at*mgetoempriinfo=1 return value still is not 2. Reboot module.");

                                            timer.Stop();
                                            timer.Elapsed -= timerHandler;
                                            matchedFound = MatchedFound.No_Found;
                                            if (fwUpdate.CompareTo(FACTORY) == 0)
                                            {
                                                eventLog1.WriteEntry("Set to debug mode.", EventLogEntryType.Information, 2001);
                                                executeATCmd("at*ucomp=1,1,101D", true);
                                                setUsbcomp = true;
                                            }

                                            needToRebootForLocSensor = false;
                                            executeATCmd("at*breset", true);
                                        }

                                        if (oempriinfo)
                                        {
                                            int? result = VersionCompare(currentVer, "00.00.04.03");
                                            if (result != null && result.Value >= 0)
                                            {
                                                timerCount = 0;
                                                timer.Interval = 3000;
                                                timerHandler = (obj, args) =>
                                                {
                                                    //if over 60s, break.
                                                    if (timerCount++ > 20)
                                                    {
                                                        // With timerCount++ > 20, counts 0 to 20 poll, so
                                                        // the 22nd tick, about 66 s after start, gives up
                                                        // and sends at*breset without a factory log entry.
                                                        Console.WriteLine("After 1 minutes, at*boemprireset? return value still is not 1 or 9. Reboot module.");
                                                        Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] After 1 minutes, at*boemprireset? return value still is not 1 or 9. Reboot module.");
                                                        timer.Stop();
                                                        timer.Elapsed -= timerHandler;
                                                        needToRebootForLocSensor = false;
                                                        executeATCmd("at*breset", true);
                                                        return;
                                                    }

                                                    bool keepPolling = true;
                                                    // responses is the list captured from the enclosing
                                                    // tick; it is cleared and then replaced by the new
                                                    // reply, so each poll scans only the latest answer.
                                                    responses.Clear();
                                                    responses = executeATCmd("at*boemprireset?", true);
                                                    foreach (var s in responses)
                                                    {
                                                        // A line trimming to "1" or "9" ends the poll with
                                                        // at*breset. A "2" ends it the same way but first
                                                        // records FAIL in the factory log when fwUpdate is
                                                        // FACTORY, and any other reply leaves keepPolling
                                                        // true.
                                                        if (s.Trim().CompareTo("1") == 0 || s.Trim().CompareTo("9") == 0)
                                                        {
                                                            Console.WriteLine("at*boemprireset? return 1 or 9. Reboot module.");
                                                            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] at*boemprireset? return 1 or 9. Reboot module.");

                                                            timer.Stop();
                                                            timer.Elapsed -= timerHandler;
                                                            // keepPolling false stops the restart below, and the
                                                            // break leaves the scan at the first decisive line.
                                                            keepPolling = false;
                                                            needToRebootForLocSensor = false;
                                                            executeATCmd("at*breset", true);
                                                            break;
                                                        }
                                                        else if (s.Trim().CompareTo("2") == 0)
                                                        {
                                                            Console.WriteLine("at*boemprireset? return 2. Update failed. Reboot module.");
                                                            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] at*boemprireset? return 2. Update failed. Reboot module.");
                                                            if (fwUpdate.CompareTo(FACTORY) == 0)
                                                            {
                                                                factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] at*boemprireset? return 2. Update failed.");
                                                                factoryModeLog[0] = "FAIL";
                                                                if (canWriteFactoryModeLog)
                                                                    Utility.Util.WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                                                            }
                                                            timer.Stop();
                                                            timer.Elapsed -= timerHandler;
                                                            keepPolling = false;
                                                            needToRebootForLocSensor = false;
                                                            executeATCmd("at*breset", true);
                                                            break;
                                                        }
                                                    }

                                                    // keepPolling stays true only when no decisive line was
                                                    // seen. In that case the one-shot timer is
                                                    // restarted, unless the device has been removed.
                                                    if (keepPolling)
                                                    {
                                                        if (!getOnRemoval)
                                                            timer.Start();
                                                    }
                                                };
                                                timer.Elapsed += timerHandler;
                                                // AutoReset false makes each tick one-shot, so a
                                                // tick that finds a decisive answer simply does not
                                                // restart, and the next tick can only begin after
                                                // the previous one called timer.Start.
                                                timer.AutoReset = false;
                                                timer.Enabled = true;
                                            }
                                        }
                                    };
                                    timer.Elapsed += timerHandler;
                                    // AutoReset true keeps the 30 s OEM poll firing with no
                                    // restarts until a handler stops the timer. The handler is
                                    // attached before Enabled is set, so no tick runs without it.
                                    timer.AutoReset = true;
                                    timer.Enabled = true;
                                }
                            }
                            else
                            {
                                // A fresh check turns None into Checking, while Uninstalled_done
                                // is kept so the ready tick takes the post-reboot branch. Any
                                // other value passes unchanged, and a ready tick then only stops
                                // the timer.
                                if (switchState == SwitchState.None)
                                    switchState = SwitchState.Checking;

                                timerCount = 0;
                                timer.Interval = 3000;
                                // Polls every 3 s, one tick at a time, whether AT commands are
                                // accepted, and then runs either the check or the post-reboot
                                // verification.
                                timerHandler = EndCheckOnException((obj, args) =>
                                {
                                    Console.WriteLine("timer on elapsed....");
                                    // Counts 0 to 19 poll. On the 21st tick, about 63 s after
                                    // start, the loop gives up, detaches and sets switchState to
                                    // None so a later event can start over.
                                    if (timerCount++ >= 20)
                                    {
                                        Console.WriteLine("Cannot get ready. Stop timer.");
                                        Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot get ready. Stop timer.");
                                        timer.Stop();
                                        timer.Elapsed -= timerHandler;
                                        switchState = SwitchState.None;
                                        return;
                                    }

                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] ProcessOnReadyStateChange: IsAtCmdReady()");
                                    // Once AT commands answer, the timer stops and the handler
                                    // detaches before any long work, so no further tick fires
                                    // during the check.
                                    if (IsAtCmdReady())
                                    {
                                        Console.WriteLine("OnReadyState: It is ready to check image switching.");
                                        Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] OnReadyState: It is ready to check image switching.");
                                        timer.Stop();
                                        timer.Elapsed -= timerHandler;

                                        if (switchState == SwitchState.Checking)
                                        {
                                            // Check path: DisableIoT with the host SSID, then
                                            // HasSamePcIotType on the current version. A mismatch
                                            // ends the check with None and no image switch.
                                            DisableIoT(hostSsid);
                                            var ver = GetCurrentVersion();
                                            if (!HasSamePcIotType(ver, hostSsid))
                                            {
                                                switchState = SwitchState.None;
                                                Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                                                Utility.Util.WriteLog("===================================== END =====================================" + Environment.NewLine);
                                                return;
                                            }
                                            // FccUnlock runs only after the type match; an
                                            // exception from it reaches the wrapper, which logs it
                                            // and releases Checking.
                                            FccUnlock();

                                            // A nonzero Testprofile_Delete_Counter, read with 0 as
                                            // the default, runs DeleteTestProfile first. A result
                                            // of 1 ends the check with None before ImageSwitching,
                                            // and any other result goes on to it.
                                            if (GetRegistryValueOrDefault<int>(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Delete_Counter", 0, RegistryValueKind.DWord) != 0)
                                            {
                                                if (DeleteTestProfile() == 1)
                                                {
                                                    switchState = SwitchState.None;
                                                    return;
                                                }
                                                ImageSwitching();
                                            }
                                            else
                                                ImageSwitching();

                                            // When ImageSwitching leaves switchState at None, a
                                            // pending location-sensor flag sends at*breset and
                                            // ends the tick. Otherwise the PC info check runs and
                                            // its timer is rebuilt; any other state leaves both
                                            // alone.
                                            if (switchState == SwitchState.None)
                                            {
                                                if (needToRebootForLocSensor)
                                                {
                                                    needToRebootForLocSensor = false;
                                                    executeATCmd("at*breset", true);
                                                    return;
                                                }

                                                // The old pcinfo handler is detached before the
                                                // field is replaced, so one handler stays attached.
                                                // The rebuilt timer repeats every 60 s (60 * 1000
                                                // ms) and passes "OnReadyState()" as the caller tag.
                                                if (pcinfoTimer.Enabled)
                                                {
                                                    pcinfoTimer.Stop();
                                                    pcinfoTimer.Elapsed -= pcinfoTimerHandler;
                                                }
                                                CheckPcInfo(true);
                                                pcinfoTimer.Interval = 60 * 1000;
                                                pcinfoTimerHandler = (obj, arg) => { OnPcInfoTimerElapsed(obj, arg, "OnReadyState()"); };
                                                pcinfoTimer.Elapsed += pcinfoTimerHandler;
                                                pcinfoTimer.AutoReset = true;
                                                pcinfoTimer.Enabled = true;
                                                return;
                                            }
                                        }
                                        else if (switchState == SwitchState.Uninstalled_done)
                                        {
                                            // after reboot
                                            if (useQMI)
                                            {
                                                // With useQMI, the carrier read through _handle is
                                                // compared with currentCarrier; any difference sets
                                                // misMatched, which runs ImageSwitching again
                                                // further down.
                                                PrivaLor.Utility.QMI.GetPrefCarrierFw(_handle, out string version, out string carrier, out string capri);
                                                if (carrier.CompareTo(currentCarrier) != 0)
                                                {
                                                    misMatched = true;
                                                    Console.WriteLine("Current carrier name: " + carrier);
                                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Current carrier name: " + carrier);
                                                    Console.WriteLine("Preferred carrier name: " + currentCarrier);
                                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Preferred carrier name: " + currentCarrier);
                                                    Console.WriteLine("carrier name mismatch. Do image switch again.");
                                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] carrier name mismatch. Do image switch again.");
                                                }
                                                else
                                                {
                                                    misMatched = false;
                                                    Console.WriteLine("The current carrier after updated: " + carrier);
                                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The current carrier after updated: " + carrier);
                                                    Console.WriteLine("The current fw version after updated: " + version);
                                                    Console.WriteLine("The current capri version after updated: " + capri);
                                                    Console.WriteLine("The preferred version: " + preferredVer);
                                                    Console.WriteLine("Notify user device rebooted completely");
                                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The current version after updated: " + version);
                                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The current capri version after updated: " + capri);
                                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The preferred version: " + preferredVer);
                                                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user device rebooted completely");
                                                }
                                            }
                                            else
                                            {
                                                // Without QMI, the preferred image is read by AT
                                                // command only when fwUpdate equals AUTO; otherwise
                                                // misMatched keeps the value it already had.
                                                if (fwUpdate.CompareTo(AUTO) == 0)
                                                {
                                                    var responses = executeATCmd("at*bimpref?", true);
                                                    // The reply is scanned from its last line to its
                                                    // first. A line containing "mismatch" or one
                                                    // starting with "current fw version:" ends the scan,
                                                    // so lines above it are never read; a carrier line
                                                    // sets misMatched false and the scan goes on.
                                                    foreach (var str in responses.AsEnumerable().Reverse().ToList<string>())
                                                    {
                                                        if (str.Contains("mismatch"))
                                                        {
                                                            misMatched = true;
                                                            Console.WriteLine(str + ". Do image switch again.");
                                                            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + str + ". Do image switch again.");
                                                            break;
                                                        }
                                                        if (str.StartsWith("current carrier name:"))
                                                        {
                                                            misMatched = false;
                                                            // Both prefixes are padded to 25 characters, so
                                                            // "current carrier name:    X" gives "X". A shorter
                                                            // line makes Substring throw, which the wrapper
                                                            // logs; a carrier differing from a non-empty
                                                            // currentCarrier is then set with at*bimpref.
                                                            var currentCarrierInModule = str.Substring("current carrier name:    ".Length);
                                                            Console.WriteLine("The current carrier after updated: " + currentCarrierInModule);
                                                            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The current carrier after updated: " + currentCarrierInModule);
                                                            if (!string.IsNullOrEmpty(currentCarrier) && currentCarrierInModule.CompareTo(currentCarrier) != 0)
                                                            {
                                                                Console.WriteLine("The current carrier is not preferred, change to " + currentCarrier);
                                                                Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The current carrier is not preferred, change to " + currentCarrier);
                                                                executeATCmd("at*bimpref=" + currentCarrier, true);
                                                            }
                                                        }
                                                        else if (str.StartsWith("current fw version:"))
                                                        {
                                                            misMatched = false;
                                                            var currentFWVersionInModule = str.Substring("current fw version:      ".Length);
                                                            Console.WriteLine("The current version after updated: " + currentFWVersionInModule);
                                                            Console.WriteLine("The preferred version: " + preferredVer);
                                                            Console.WriteLine("Notify user device rebooted completely");
                                                            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The current version after updated: " + currentFWVersionInModule);
                                                            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The preferred version: " + preferredVer);
                                                            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Notify user device rebooted completely");
                                                            break;
                                                        }
                                                    }
                                                }

                                                // DisableIoT and FccUnlock run after the version
                                                // read, and a Testprofile_Deletion_Done value of 2
                                                // is reset to 0; any other value is left as it is.
                                                DisableIoT(hostSsid);
                                                FccUnlock();
                                                if (GetRegistryValueOrDefault<int>(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Deletion_Done", 0, RegistryValueKind.DWord) == 2)
                                                    SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Deletion_Done", 0, RegistryValueKind.DWord);
                                            }

                                            Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                                            Utility.Util.WriteLog("===================================== END =====================================" + Environment.NewLine);

                                            // The verification is over, so switchState returns to
                                            // None before the serial and IMEI check, and an
                                            // ImageSwitching started below may set a new state.
                                            switchState = SwitchState.None;

                                            GetCurrentSnImei();
                                            if (string.IsNullOrEmpty(snInModule) && string.IsNullOrEmpty(imeiInModule))
                                            {
                                                // With both serial and IMEI empty in the module, the
                                                // values stored under ModuleSN and ModuleIMEI are
                                                // written back by AT command and an image switch
                                                // follows. This path returns without the
                                                // location-sensor reset or the PC info timer.
                                                var sn = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "ModuleSN");
                                                var imei = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "ModuleIMEI");
                                                executeATCmd(string.Format("at*msnrw=\"{0}\"", sn), true);
                                                executeATCmd(string.Format("at*mimei=\"{0}\"", imei), true);
                                                ImageSwitching();
                                                return;
                                            }

                                            // A switch runs again when the carrier did not match,
                                            // or when efsUpdated is set but efsChecked is not.
                                            if (misMatched || (!efsChecked && efsUpdated))
                                                ImageSwitching();

                                            // As after a check, only a switchState still at None
                                            // leads to the pending at*breset or to rebuilding the
                                            // PC info timer.
                                            if (switchState == SwitchState.None)
                                            {
                                                if (needToRebootForLocSensor)
                                                {
                                                    needToRebootForLocSensor = false;
                                                    executeATCmd("at*breset", true);
                                                    return;
                                                }

                                                if (pcinfoTimer.Enabled)
                                                {
                                                    pcinfoTimer.Stop();
                                                    pcinfoTimer.Elapsed -= pcinfoTimerHandler;
                                                }
                                                CheckPcInfo(true);
                                                pcinfoTimer.Interval = 60 * 1000;
                                                pcinfoTimerHandler = (obj, arg) => { OnPcInfoTimerElapsed(obj, arg, "OnReadyState()"); };
                                                pcinfoTimer.Elapsed += pcinfoTimerHandler;
                                                pcinfoTimer.AutoReset = true;
                                                pcinfoTimer.Enabled = true;
                                            }
                                        }
                                    }
                                    else if (!getOnRemoval)
                                        timer.Start();

                                });
                                // The handler is attached before the timer is enabled with
                                // AutoReset off, so each tick runs alone and the handler itself
                                // decides whether to restart.
                                timer.Elapsed += timerHandler;
                                timer.AutoReset = false;
                                timer.Enabled = true;
                            }
                        });
                        thread.Start();
                    }
                    else if (moduleMode == ModuleMode.RmNet)
                    {
                        // An RmNet module is not polled. rmnetIFGUID as string gives null when the
                        // value GetModuleMode returned is not a string.
                        Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Got RMNET Interface. Switch to MBIM.");
                        Console.WriteLine("Got RMNET Interface. Switch to MBIM.");
                        // Change RMNET profile to MBIM profile and set to default
                        SetRmnetToMbim(rmnetIFGUID as string);
                    }
                }
                catch (Exception e)
                {
                    // Catches only failures on this thread: the host check, the registry work, the
                    // launch and the mode detection. Exceptions inside the started thread or the
                    // timer ticks never reach here.
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.Message);
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.StackTrace);
                }
            }
            else
            {
                // The gate failed, because a loop is already running on the timer or a check holds
                // the module, so this event adds nothing.
                Console.WriteLine("It will enter ImageSwitching() after AT command ready. Ignore this event.");
                Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] It will enter ImageSwitching() after AT command ready. Ignore this event.");
                return;
            }
        }

        /// <summary>
        /// The timer handler of a check's readiness poll. The timer would swallow an exception
        /// silently, so a check that ends in one (a refused FCC unlock) is logged here and, like
        /// its other ends, sets Checking or Uninstalled_done back to None: the next ready event or
        /// logon then checks again. A removal while the check ran has set the state back already,
        /// and the check of the module plugged back in may hold it by now, so then it stays.
        /// </summary>
        private ElapsedEventHandler EndCheckOnException(ElapsedEventHandler check)
        {
            return (sender, e) =>
            {
                // The count is read before check runs, so comparing it in the catch shows whether
                // removalCount moved while the check was running.
                int removals = removalCount;
                try
                {
                    check(sender, e);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ex.Message);
                    // Only Checking and Uninstalled_done are released. Any other state, such as
                    // one an image switch set during the tick, is left to its own flow.
                    if (removals == removalCount && (switchState == SwitchState.Checking || switchState == SwitchState.Uninstalled_done))
                        switchState = SwitchState.None;
                }
            };
        }

        /// <summary>
        /// Only PARTNER and ROAMING produce an Information entry in eventLog2 with the
        /// SYSEVENTS_MODULE_ROAMING id; every other register state is ignored and nothing is
        /// logged.
        /// </summary>
        private void ProcessOnRegisterStateChange(MbnApi.IMbnRegistration newInterface)
        {
            var registerState = newInterface.GetRegisterState();
            if (registerState == MbnApi.MBN_REGISTER_STATE.MBN_REGISTER_STATE_PARTNER
                || registerState == MbnApi.MBN_REGISTER_STATE.MBN_REGISTER_STATE_ROAMING)
                eventLog2.WriteEntry("The module is on roaming.", EventLogEntryType.Information, SYSEVENTS_MODULE_ROAMING);
        }

        /// <summary>
        /// Logs the software and hardware radio states only; it changes no state and leaves both
        /// timers untouched.
        /// </summary>
        private void ProcessOnRadioStateChange(MbnApi.IMbnRadio mbnRadio)
        {
            Console.WriteLine("ProcessOnRadioStateChange, SoftwareRadioState: " + mbnRadio.SoftwareRadioState.ToString() + ", HardwareRadioState: " + mbnRadio.HardwareRadioState.ToString());
            Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] ProcessOnRadioStateChange, ***** SoftwareRadioState: " + mbnRadio.SoftwareRadioState.ToString() + ", HardwareRadioState: " + mbnRadio.HardwareRadioState.ToString());
        }
    }
}
