/*
 * Loads the service's settings from the registry, prepares a host registry key that depends on the
 * OS build, and manages mobile-broadband event subscriptions. It also compares firmware-style
 * version strings and sends one AT command through a device service session. ReadRegistryKey fills
 * shared fields (detectFolder, preferredVer, prefUsbcomp, regSkuId and others) that other parts of
 * the class read later. RegisterForNotifications and DeRegisterForNotifications pair up: each sink
 * is built only while its field is null, and de-registration nulls the interface sinks so a later
 * registration can rebuild them. DoATCommand coordinates with asynchronous completion callbacks
 * through the shared autoReset event and the atQ queue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.IO;
using System.IO.Compression;
using MbnApi;
using PrivaLor.Utility;
using System.Runtime.InteropServices;
using System.Threading;
using System.Configuration.Install;
using Microsoft.Win32;
using System.Management;
using System.Security.AccessControl;
using wmiFunctions;


namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        /// <summary>
        /// Reads each setting with a fallback default when the value is absent. The whole body
        /// shares one try, so a failed cast or parse skips every setting read after it, and those
        /// fields keep whatever they held before. The summary logs and the event-log entry at the
        /// end run either way.
        /// </summary>
        private void ReadRegistryKey()
        {
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] ReadRegistryKey()");

            try
            {
                // A DWORD of 1 means true and any other number means false. A value stored as a
                // non-integer type makes the (int) cast throw into the catch.
                var autoSimMatchedValue = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "AutoSimMatched");
                if (autoSimMatchedValue == null)
                {
                    autoSimMatched = true; // Default value.
                }
                else
                {
                    autoSimMatched = ((int)autoSimMatchedValue == 1);
                }

                var fwUpdateValue = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "FWUpdate");
                if (fwUpdateValue == null)
                {
                    fwUpdate = AUTO; // Default value.
                }
                else
                {
                    fwUpdate = (string)fwUpdateValue;
                }

                // This must run before the carrier-specific read further down, because
                // currentCarrier is used as the name of the registry value that holds the
                // preferred version.
                GetCurrentCarrier();

                var imgLocationValue = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "ImgLocation");
                // Without ImgLocation the folder is the "images" subfolder of the application base
                // directory, for example "C:\Svc\" gives "C:\Svc\images".
                var defaultDetectFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, "images");
                if (imgLocationValue == null)
                {
                    detectFolder = defaultDetectFolder;
                }
                else
                {
                    detectFolder = (string)imgLocationValue;
                }
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] detectFolder before: " + detectFolder);
                Console.WriteLine("detectFolder before: " + detectFolder);
                // Convert System32 path
                detectFolder = ConvertSystem32Path(detectFolder);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] detectFolder after: " + detectFolder);
                Console.WriteLine("detectFolder after: " + detectFolder);

                // The archive is expected inside the resolved folder itself and is unpacked into
                // that same folder.
                DecompressZipFile(Path.Combine(detectFolder, "images.zip"), detectFolder);

                // read the preferred version for this device.
                var devVerDataValue = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, currentCarrier ?? string.Empty);
                // A missing carrier entry leaves preferredVer empty rather than null, so later
                // string use does not need a null check.
                if (devVerDataValue == null)
                {
                    preferredVer = string.Empty;
                }
                else
                {
                    preferredVer = (string)devVerDataValue;
                }

                var downgradeValue = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "DownGrade");
                if (downgradeValue == null)
                {
                    allowDowngrade = true; // Default value.
                }
                else
                {
                    allowDowngrade = ((int)downgradeValue == 1);
                }

                var prefUsbcompValue = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "USBComp");
                if (prefUsbcompValue == null)
                {
                    prefUsbcomp = "1010"; // Default value.
                }
                else
                {
                    // A value that is present but empty is treated the same as a missing one and
                    // falls back to "1010".
                    prefUsbcomp = (string)prefUsbcompValue == string.Empty ? "1010" : (string)prefUsbcompValue;
                }

                var prefGpsAntValue = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "GNSSAntenna");
                if (prefGpsAntValue == null)
                {
                    prefGpsAnt = 0;
                }
                else
                {
                    prefGpsAnt = (int)prefGpsAntValue;
                }

                var allowOemPriUpgradeValue = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "OEMPriUpgrade");
                if (allowOemPriUpgradeValue == null)
                {
                    allowOemPriUpgrade = "1";
                }
                else
                {
                    allowOemPriUpgrade = (string)allowOemPriUpgradeValue;
                }

                // prefUsbcomp is parsed as hexadecimal, so "1010" becomes 0x1010 = 4112. If every
                // bit of adbBitMask is set in that number, the preference is dropped by emptying
                // it. A non-hex string makes int.Parse throw into the catch, which skips SkuId and
                // EFS_Updated.
                if (((int.Parse(prefUsbcomp, System.Globalization.NumberStyles.AllowHexSpecifier)) & adbBitMask) == adbBitMask)
                {
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The preferred usbcomp contains ADB enabled bit mask. Set prefUsbcomp to empty.");
                    Console.WriteLine("The preferred usbcomp contains ADB enabled bit mask. Set prefUsbcomp to empty.");
                    prefUsbcomp = string.Empty;
                }

                var regSkuIdValue = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "SkuId");
                string regSkuIdString = string.Empty;
                if (regSkuIdValue != null)
                {
                    regSkuIdString = (string)regSkuIdValue;
                }

                if (string.IsNullOrEmpty(regSkuIdString))
                {
                    regSkuId.Clear();
                }
                else
                {
                    // The list is split on commas only, with no trimming, so "A,B" gives ["A","B"]
                    // while "A, B" gives ["A"," B"]. An empty value just leaves the list cleared.
                    string[] ids = regSkuIdString.Split(',');
                    regSkuId.Clear();
                    regSkuId.AddRange(ids);
                }

                var efsUpdatedValue = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "EFS_Updated");
                if (efsUpdatedValue == null)
                {
                    efsUpdated = false;
                }
                else
                {
                    efsUpdated = ((int)efsUpdatedValue == 1);
                }
            }
            catch (Exception exc)
            {
                // Only the stack trace is logged, not the message. Settings read before the
                // failure keep their new values.
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + exc.StackTrace);
            }

            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] preferredVer = " + preferredVer);
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] allowDowngrade = {allowDowngrade}");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] prefUsbcomp = {prefUsbcomp}");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] prefGpsAnt = {prefGpsAnt}");
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] allowOemPriUpgrade = " + allowOemPriUpgrade);
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] autoSimMatched = {autoSimMatched}");
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FwUpdated = " + fwUpdate);
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] regSkuId = " + String.Join(", ", regSkuId));
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] efsUpdated = {efsUpdated}");

            Console.WriteLine("preferredVer = " + preferredVer);
            Console.WriteLine($"allowDowngrade = {allowDowngrade}");
            Console.WriteLine("prefUsbcomp = " + prefUsbcomp);
            Console.WriteLine($"prefGpsAnt = {prefGpsAnt}");
            Console.WriteLine("allowOemPriUpgrade = " + allowOemPriUpgrade);
            Console.WriteLine($"autoSimMatched = {autoSimMatched}");
            Console.WriteLine("FwUpdated = " + fwUpdate);
            Console.WriteLine("regSkuId = " + String.Join(", ", regSkuId));
            Console.WriteLine($"efsUpdated = {efsUpdated}");
            // Event ID 1001 is written on every call, after the try, so it reports fwUpdate even
            // when reading failed part way through.
            eventLog1.WriteEntry("Firmware update type is " + fwUpdate, EventLogEntryType.Information, 1001);
        }
        /// <summary>
        /// Creates a fixed key under the host's eUICC discovery-server settings only on OS builds
        /// that qualify, and grants Everyone read access on it whether it was just created or
        /// already existed. Any exception, including int.Parse on a non-numeric build, is logged
        /// and swallowed.
        /// </summary>
        private void AddRegistryKey()
        {
            // Each entry maps a DisplayVersion to the exact CurrentBuild it must have and the
            // minimum UBR, both held as strings.
            var OSBuildMap = new Dictionary<string, List<string>>
            {
                { "24H2", new List<string>{ "26100", "712" } },
                { "23H2", new List<string>{ "22631", "3296" } },
                { "22H2", new List<string>{ "22621", "3296" } },
                { "21H2", new List<string>{ "22000", "2836" } },
            };
            string displayVersion = string.Empty;
            string currentBuild = string.Empty;
            int ubr = 0;
            try
            {
                var regKeyPathHost = new List<string> {
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"
                };
                displayVersion = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPathHost, "DisplayVersion") as string ?? string.Empty;
                currentBuild = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPathHost, "CurrentBuild") as string ?? string.Empty;
                // UBR is a DWORD, so it comes back as int. Any other type or a missing value gives
                // 0, which the next check treats as not applicable.
                ubr = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPathHost, "UBR") as int? ?? 0;

                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Host DisplayVersion: {displayVersion}, Host CurrentBuild: {currentBuild}, Host UBR: {ubr}");
                Console.WriteLine($"Host DisplayVersion: {displayVersion}, Host CurrentBuild: {currentBuild}, Host UBR: {ubr}");

                // All three values are needed for the map lookup and the UBR test, so a missing
                // one stops the method before any key is opened.
                if (string.IsNullOrEmpty(displayVersion) || string.IsNullOrEmpty(currentBuild) || ubr == 0)
                {
                    Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] One of 3 items is not applicable. Don't write registry key.");
                    Console.WriteLine("One of 3 items is not applicable. Don't write registry key.");
                    return;
                }

                string keyPath = @"SOFTWARE\Microsoft\Wlpasvc\OEM\eUICCs\DiscoveryServers\Default\lpads.vzw.otgeuicc.com";

                // Worked case: DisplayVersion "23H2" with CurrentBuild "22631" and UBR 3300 passes
                // both checks because 3300 >= 3296, while UBR 3200 is refused. A matching
                // DisplayVersion with a different build is refused too.
                if (OSBuildMap.TryGetValue(displayVersion, out var buildInfo))
                {
                    if (currentBuild.CompareTo(buildInfo[0]) == 0)
                    {
                        if (ubr >= int.Parse(buildInfo[1]))
                        {
                            // The view follows the OS bitness, so a 32-bit process on a 64-bit OS
                            // still opens the 64-bit hive rather than the redirected one.
                            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                            // Opening with write access is needed because SetEveryoneReadAccess
                            // changes the key's security descriptor.
                            RegistryKey key = baseKey.OpenSubKey(keyPath, true);
                            if (key != null) // key exists.
                            {
                                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The registry key exists. Don't write it again.");
                                Console.WriteLine("The registry key exists. Don't write it again.");
                                SetEveryoneReadAccess(key);
                                key.Close();
                            }
                            else // key doesn't exist.
                            {
                                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The UBR of host is newer than {buildInfo[1]}. Write registry key.");
                                Console.WriteLine($"The UBR of host is newer than {buildInfo[1]}. Write registry key.");
                                // CreateSubKey also creates any missing parent keys along the
                                // path.
                                key = baseKey.CreateSubKey(keyPath);
                                SetEveryoneReadAccess(key);
                                key.Close();
                            }
                        }
                        else
                        {
                            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The UBR of host is older than {buildInfo[1]}. Don't write registry key.");
                            Console.WriteLine($"The UBR of host is older than {buildInfo[1]}. Don't write registry key.");
                        }
                    }
                    else
                    {
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The Current Build Number of Host is incorrect. Don't write registry key.");
                        Console.WriteLine("The Current Build Number of Host is incorrect. Don't write registry key.");
                    }
                }
                else if (int.Parse(currentBuild) >= 26200)
                {
                    RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                    RegistryKey key = baseKey.OpenSubKey(keyPath, true);
                    if (key != null) // key exists.
                    {
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The registry key exists. Don't write it again.");
                        Console.WriteLine("The registry key exists. Don't write it again.");
                        SetEveryoneReadAccess(key);
                        key.Close();
                    }
                    else // key doesn't exist.
                    {
                        Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The build of host is newer than \"26200\" 25H2. Write registry key.");
                        Console.WriteLine("The build of host is newer than \"26200\" 25H2. Write registry key.");
                        key = baseKey.CreateSubKey(keyPath);
                        SetEveryoneReadAccess(key);
                        key.Close();
                    }
                }
                else
                {
                    Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The Display Version of Host is incorrect. Don't write registry key.");
                    Console.WriteLine("The Display Version of Host is incorrect. Don't write registry key.");
                }
            }
            catch (Exception e)
            {
                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Cannot open or write \"lpads.vzw.otgeuicc.com\" registry key.");
                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] {e.Message}");
                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] {e.StackTrace}");
                Console.WriteLine("Cannot open or write \"lpads.vzw.otgeuicc.com\" registry key.");
                Console.WriteLine(e.Message ?? string.Empty);
                Console.WriteLine(e.StackTrace ?? string.Empty);
            }
        }
        /// <summary>
        /// Adds an Allow ReadKey rule for the well-known World SID on top of the key's existing
        /// access rules. The container and object inherit flags make subkeys created later inherit
        /// the read grant. Failures are logged and not rethrown, and the caller still owns and
        /// closes the key.
        /// </summary>
        private void SetEveryoneReadAccess(RegistryKey key)
        {
            try
            {
                RegistrySecurity security = key.GetAccessControl();

                // Allow Everyone to read the key, keeping its existing permissions
                RegistryAccessRule rule = new RegistryAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                    RegistryRights.ReadKey,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                );

                // AddAccessRule merges the rule into the security descriptor read above. Nothing
                // changes on the key until SetAccessControl writes it back.
                security.AddAccessRule(rule);
                key.SetAccessControl(security);
                Util.WriteLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}] Successfully set Everyone Read on {key.Name}");
            }
            catch (Exception e)
            {
                Util.WriteLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}] Failed to set permissions: {e.Message}");
            }
        }
        /// <summary>
        /// Connects one event sink per mobile-broadband event interface. A sink is created only
        /// while its field is null, so calling this again does not subscribe twice. The delegates
        /// are kept in fields so they stay referenced as long as the sinks.
        /// </summary>
        private void RegisterForNotifications()
        {
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Register for IMBN");
            try
            {
                #region IMbnInterfaceManagerEvents
                if (m_InterfaceManagerEventsSink == null)
                {
                    m_OnInterfaceArrivalEventDelegate = new
                    OnInterfaceArrivalHandler(ProcessOnInterfaceArrival);
                    m_OnInterfaceRemovalEventDelegate = new
                    OnInterfaceRemovalHandler(ProcessOnInterfaceRemoval);

                    m_InterfaceManagerEventsSink = new
                    InterfaceManagerEventsSink(m_OnInterfaceArrivalEventDelegate, m_OnInterfaceRemovalEventDelegate,
                    GetMbnInterfaceManagerEventsConnectionPoint());
                }
                #endregion

                #region IMbnInterfaceEvents
                if (m_InterfaceEventsSink == null)
                {
                    m_OnReadyStateChangeEventDelegate = new
                        OnReadyStateChangeHandler(ProcessOnReadyStateChange);
                    m_OnHomeProviderAvailableEventDelegate = new
                        OnHomeProviderAvailableHandler(ProcessOnHomeProviderAvailable);

                    m_InterfaceEventsSink = new
                    InterfaceEventsSink(m_OnReadyStateChangeEventDelegate, m_OnHomeProviderAvailableEventDelegate,
                    GetMbnInterfaceEventsConnectionPoint());
                }
                #endregion

                #region IMbnConnectionEvents
                if (m_ConnectionEventsSink == null)
                {
                    m_OnConnectCompleteEventDelegate = new
                    OnConnectCompleteHandler(ProcessOnConnectComplete);
                    m_OnDisconnectCompleteEventDelegate = new
                    OnDisconnectCompleteHandler(ProcessOnDisconnectComplete);

                    m_ConnectionEventsSink = new
                    ConnectionEventsSink(m_OnConnectCompleteEventDelegate, m_OnDisconnectCompleteEventDelegate,
                    GetMbnConnectionEventsConnectionPoint());
                }
                #endregion

                #region IMbnRegistrationEvents
                if (m_RegistrationEventsSink == null)
                {
                    m_OnRegisterStateChangeEventDelegate = new OnRegisterStateChangeHandler(ProcessOnRegisterStateChange);
                    // Only the state-change handler is wired for registration events. The first
                    // handler slot is passed null.
                    m_RegistrationEventsSink = new
                    RegistrationEventsSink(null, m_OnRegisterStateChangeEventDelegate,
                    GetMbnRegistrationEventsConnectionPoint());
                }
                #endregion

                #region IMbnRadioEvents
                if (m_RadioEventsSink == null)
                {
                    m_OnRadioStateChangeEventDelegate = new
                    OnRadioStateChangeHandler(ProcessOnRadioStateChange);
                    m_RadioEventsSink = new
                    RadioEventsSink(null, m_OnRadioStateChangeEventDelegate,
                    GetMbnRadioEventsConnectionPoint());
                }
                #endregion
            }
            catch (Exception err)
            {
                // One try covers every sink, so a failure while building one leaves the sinks
                // after it unregistered until the next call.
                Console.WriteLine(ParseExceptionCode(err));
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ParseExceptionCode(err));
            }

            // This runs after the try, so the radio-state watcher starts even if a sink failed.
            // Disposing the previous watcher first keeps repeated calls from leaving an old
            // watcher running.
            radioStateWatcher?.Dispose();
            radioStateWatcher = new RegistryWatcher(Registry.LocalMachine, @"SYSTEM\\CurrentControlSet\\Control\\RadioManagement\\SystemRadioState");
            radioStateWatcher.RegistryKeyChangeEvent += OnRegistryKeyChangedForRadioState;
            radioStateWatcher.Start();
        }
        /// <summary>
        /// Releases the interface-manager and interface sinks and sets their fields to null, so
        /// RegisterForNotifications will build them again. Then it stops the folder watchers from
        /// raising events.
        /// </summary>
        private void DeRegisterForNotifications()
        {
            #region IMbnInterfaceManagerEvents
            try
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] De-Register for IMbnInterfaceManagerEvents");
                if (m_InterfaceManagerEventsSink != null)
                {
                    // Both disposals share one try, so if this one throws, the interface sink
                    // below is not disposed.
                    m_InterfaceManagerEventsSink.Dispose();
                    m_InterfaceManagerEventsSink = null;
                }

                if (m_InterfaceEventsSink != null)
                {
                    m_InterfaceEventsSink.Dispose();
                    m_InterfaceEventsSink = null;
                }
            }
            catch (Exception err)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ParseExceptionCode(err));
            }
            #endregion

            #region FileSystemWatcher
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] De-Register for folder monitor");
            try
            {
                foreach (FileSystemWatcher fsw in folderWatchers)
                {
                    // Watchers are only disabled here, not disposed. An exception on one watcher
                    // leaves the watchers after it still enabled.
                    fsw.EnableRaisingEvents = false;
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + exc.Message);
            }
            #endregion
        }
        /// <summary>
        /// Returns 1, 0 or -1 when curr_ver is newer, equal or older than comp_ver, or null when
        /// the formats are unknown or differ. When format is passed in, detection is skipped and
        /// curr_fmt stays Unknown, so the branches below fall through to the explicit format.
        /// Malformed parts throw from uint.Parse or from indexing, and the exception reaches the
        /// caller.
        /// </summary>
        private int? VersionCompare(string curr_ver, string comp_ver, VersionFormat format = VersionFormat.Unknown)
        {
            VersionFormat curr_fmt = VersionFormat.Unknown, comp_fmt = VersionFormat.Unknown;

            if (format == VersionFormat.Unknown)
            {
                curr_fmt = GetVersionFormat(curr_ver);
                comp_fmt = GetVersionFormat(comp_ver);

                if (curr_fmt == VersionFormat.Unknown || comp_fmt == VersionFormat.Unknown)
                {
                    Console.WriteLine("Either curr_ver: " + curr_ver + " or comp_ver: " + comp_ver + " is unknown. Cannot compare.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Either curr_ver: " + curr_ver + " or comp_ver: " + comp_ver + " is unknown. Cannot compare.");
                    return null;
                }
                else if (curr_fmt != comp_fmt)
                {
                    Console.WriteLine("The version format of curr_ver: " + curr_ver + " and comp_ver: " + comp_ver + " are different.");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The version format of curr_ver: " + curr_ver + " and comp_ver: " + comp_ver + " are different.");
                    return null;
                }
            }

            if (curr_fmt == VersionFormat.Fwi || curr_fmt == VersionFormat.Fwi_CaPri || format == VersionFormat.Fwi || format == VersionFormat.Fwi_CaPri) // FWIMAGES/CDEV
            {
                string[] curr_ver_value = curr_ver.Split(new char[] { '.', '_' });
                string[] comp_ver_value = comp_ver.Split(new char[] { '.', '_' });
                uint curr_ver_value_int = 0;
                uint comp_ver_value_int = 0;

                curr_ver_value_int = uint.Parse(curr_ver_value[0]) * 1000000 + uint.Parse(curr_ver_value[1]) * 10000 + uint.Parse(curr_ver_value[2]) * 100 + uint.Parse(curr_ver_value[3]);
                comp_ver_value_int = uint.Parse(comp_ver_value[0]) * 1000000 + uint.Parse(comp_ver_value[1]) * 10000 + uint.Parse(comp_ver_value[2]) * 100 + uint.Parse(comp_ver_value[3]);

                if (curr_ver_value_int > comp_ver_value_int)
                {
                    return 1;
                }
                else if (curr_ver_value_int == comp_ver_value_int)
                {
                    // Two plain four-part versions with equal weighted values are equal. Otherwise
                    // parts 4 to 6 form a suffix weighted 1000000, 1000 and 1, which breaks the
                    // tie.
                    if (curr_ver_value.Count() == 4 && comp_ver_value.Count() == 4) return 0;

                    uint curr_suffix_value_int = 0;
                    uint comp_suffix_value_int = 0;

                    curr_suffix_value_int = uint.Parse(curr_ver_value[4]) * 1000000 + uint.Parse(curr_ver_value[5]) * 1000 + uint.Parse(curr_ver_value[6]);
                    comp_suffix_value_int = uint.Parse(comp_ver_value[4]) * 1000000 + uint.Parse(comp_ver_value[5]) * 1000 + uint.Parse(comp_ver_value[6]);

                    if (curr_suffix_value_int > comp_suffix_value_int)
                    {
                        return 1;
                    }
                    else if (curr_suffix_value_int == comp_suffix_value_int)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    return -1;
                }
            }
            else if (curr_fmt == VersionFormat.CaPri || format == VersionFormat.CaPri) // CAPRI
            {
                string[] curr_ver_value = curr_ver.Split(new char[] { '.', '_' });
                string[] comp_ver_value = comp_ver.Split(new char[] { '.', '_' });
                uint curr_ver_value_int = 0;
                uint comp_ver_value_int = 0;

                // Three parts are weighted into one number, so "1.2.3" gives 1*1000000 + 2*1000 +
                // 3 = 1002003.
                curr_ver_value_int = uint.Parse(curr_ver_value[0]) * 1000000 + uint.Parse(curr_ver_value[1]) * 1000 + uint.Parse(curr_ver_value[2]);
                comp_ver_value_int = uint.Parse(comp_ver_value[0]) * 1000000 + uint.Parse(comp_ver_value[1]) * 1000 + uint.Parse(comp_ver_value[2]);

                if (curr_ver_value_int > comp_ver_value_int)
                {
                    return 1;
                }
                else if (curr_ver_value_int == comp_ver_value_int)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else if (curr_fmt == VersionFormat.Oem || format == VersionFormat.Oem) // SC7590-82.4.0.5-30013.91.00
            {
                string[] curr_ver_value = curr_ver.Split(new char[] { '.', '_' });
                string[] comp_ver_value = comp_ver.Split(new char[] { '.', '_' });
                uint curr_ver_value_int = 0;
                uint comp_ver_value_int = 0;

                // only compare third value.
                curr_ver_value_int = uint.Parse(curr_ver_value[2]);
                comp_ver_value_int = uint.Parse(comp_ver_value[2]);

                if (curr_ver_value_int > comp_ver_value_int)
                {
                    return 1;
                }
                else if (curr_ver_value_int == comp_ver_value_int)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else if (curr_fmt == VersionFormat.Qcn || format == VersionFormat.Qcn) // QCN
            {
                string[] curr_ver_value = curr_ver.Split(new char[] { '.' });
                string[] comp_ver_value = comp_ver.Split(new char[] { '.' });
                uint curr_ver_value_int = 0;
                uint comp_ver_value_int = 0;

                // Only the first two dot-separated parts count, so "3.5" gives 3*1000000 + 5*1000
                // = 3005000, and any further parts are ignored.
                curr_ver_value_int = uint.Parse(curr_ver_value[0]) * 1000000 + uint.Parse(curr_ver_value[1]) * 1000;
                comp_ver_value_int = uint.Parse(comp_ver_value[0]) * 1000000 + uint.Parse(comp_ver_value[1]) * 1000;

                if (curr_ver_value_int > comp_ver_value_int)
                {
                    return 1;
                }
                else if (curr_ver_value_int == comp_ver_value_int)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Sends one AT command, passed as the data object so the method can run as a thread
        /// callback, over a raw channel of a device service identified by a fixed GUID. It opens a
        /// command session when none is open, queues the request ID in atQ for the completion
        /// callbacks, then waits on autoReset before closing the session. The device-service sink
        /// is created at the start and disposed at the end of each successful call.
        /// </summary>
        private void DoATCommand(Object data)
        {
            try
            {
                // test device service
                if (m_DeviceServicesEventsSink == null)
                {
                    m_OnOpenCommandSessionCompleteEventDelegate = new
                        OnOpenCommandSessionCompleteHandler(ProcessOnOpenCommandSessionComplete);
                    m_OnCloseCommandSessionCompleteEventDelegate = new
                        OnCloseCommandSessionCompleteHandler(ProcessOnCloseCommandSessionComplete);
                    m_OnQueryCommandCompleteEventDelegate = new
                        OnQueryCommandCompleteHandler(ProcessOnQueryCommandComplete);

                    m_DeviceServicesEventsSink = new
                    DeviceServicesEventsSink(m_OnOpenCommandSessionCompleteEventDelegate, m_OnCloseCommandSessionCompleteEventDelegate, m_OnQueryCommandCompleteEventDelegate,
                    GetMbnDeviceServicesEventsConnectionPoint());
                }

                IMbnDeviceServicesContext deviceServicesContext =
                       m_MbnDeviceServicesManager.GetDeviceServicesContext(m_MbnInterface.InterfaceID);

                IMbnDeviceService deviceService = deviceServicesContext.GetDeviceService("{2D0C12C9-0E6A-495A-915C-8D174FE5D63C}");
                uint errReturn;
                // After asking for the session to open, the method waits up to 5 seconds on
                // autoReset. The wait's result is ignored, so a timeout does not stop the send.
                if (deviceService.IsCommandSessionOpen != (int)MBN_COMMAND_SESSION_MODE.OPEN)
                {
                    deviceService.OpenCommandSession(out errReturn);
                    Console.WriteLine(string.Format("OpenCommandSession: {0}", errReturn));
                    if (writeLog) Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] OpenCommandSession: {errReturn}");
                    autoReset.WaitOne(5000);
                    Console.WriteLine("I am back.");
                }

                uint maxCommandSize = deviceServicesContext.MaxCommandSize;
                string atCommand = data as string;

                // The request buffer is always MaxCommandSize bytes, with the ASCII command at the
                // start and zeros after it. A command longer than the buffer, or a null data
                // string, throws into the catch.
                byte[] requestBufferData = new byte[maxCommandSize];
                Array.Clear(requestBufferData, 0, (int)maxCommandSize);
                byte[] sd = System.Text.Encoding.ASCII.GetBytes(atCommand); //入力文字列をbyte型配列に変換する
                Array.Copy(sd, requestBufferData, sd.Length);               //配列にコピーする

                ATCommand readyCommand = new ATCommand();
                readyCommand.cmd = atCommand;

                // Send request data.
                deviceService.QueryCommand((uint)DEVICE_COMMAND.RawOutputChannel, requestBufferData, out readyCommand.reqId);
                // The request ID is only known after QueryCommand returns, so the command is
                // queued after sending. The completion handler can then match the response by ID.
                atQ.Enqueue(readyCommand);
                Console.WriteLine(string.Format("Send AT command: {0}, Request ID: {1}", atCommand, readyCommand.reqId));
                if (writeLog) Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Send AT command: {atCommand}, Request ID: {readyCommand.reqId}");

                // Waits up to 10 seconds for a signal. On a timeout the session is left open and
                // only "timeout" is printed, but the sink is still disposed below.
                if (autoReset.WaitOne(10000))
                {
                    // Close Device Service Session
                    Console.WriteLine("receive signal");
                    deviceService.CloseCommandSession(out errReturn);
                    Console.WriteLine(string.Format("CloseCommandSession: {0}", errReturn));
                    if (writeLog) Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] CloseCommandSession: {errReturn}");
                    autoReset.WaitOne(5000);
                    Console.WriteLine("I am back.");
                }
                else
                    Console.WriteLine("timeout");

                // The sink is disposed even after a timeout. A thrown exception skips this,
                // leaving the sink in place for the next call to reuse.
                if (m_DeviceServicesEventsSink != null)
                {
                    m_DeviceServicesEventsSink.Dispose();
                    m_DeviceServicesEventsSink = null;
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine((data as string) + " in DoATCommand exception: " + exc.Message);
                Console.WriteLine((data as string) + " in DoATCommand exception: " + exc.StackTrace);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + (data as string) + " in DoATCommand exception: " + exc.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + (data as string) + " in DoATCommand exception: " + exc.StackTrace);
                // A failure is written to the factory-mode log only while factoryModeLogException
                // equals EXIT and the file exists. The increment moves the value past EXIT, so
                // later failures do not write again unless the value returns to EXIT.
                if (factoryModeLogException == Share.ReturnCodeFlashFactoryMode.EXIT && File.Exists(FACTORY_MODE_LOG_PATH))
                {
                    List<string> stringList = new List<string>();
                    stringList.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + (data as string) + " exception fail.");
                    Util.WriteLog(FACTORY_MODE_LOG_PATH, stringList, true);
                    factoryModeLogException++;
                }
            }
        }
    }
}
