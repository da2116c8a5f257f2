using MbnApi;
using Microsoft.Win32;
using PrivaLor.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using wmiFunctions;

namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        #region Constants
        /// <summary>
        /// These are values of the FWUpdate registry string; fwUpdate starts as AUTO.
        /// </summary>
        public const string AUTO = "auto";
        public const string FACTORY = "factory";
        public const string NO = "no";

        /// <summary>
        /// The factory-mode result file: first line PASS or FAIL, then the timestamped steps.
        /// </summary>
        public static readonly string FACTORY_MODE_LOG_PATH = Path.Combine(Util.LogFolder, "FactoryModeLog.txt");

        /// <summary>
        /// The folder the service is installed in; ZalriNexNotifier.exe is installed beside it.
        /// </summary>
        public static readonly string SERVICEFOLDER = AppDomain.CurrentDomain.BaseDirectory;

        // Event ids of eventLog1 (Application log); 1001-1003 are written as numbers.
        private const int APPEVENTS_MODULE_DETECTED = 1004;
        private const int APPEVENTS_MODULE_REMOVED = 1005;
        private const int APPEVENTS_CARRIER_CHANGED = 1006;
        // Event ids of eventLog2 (RallaNex log); 1001, 1002, 2001, 3001, 900x are written as numbers.
        private const int SYSEVENTS_MODULE_DISCONNECT = 1003;
        private const int SYSEVENTS_MODULE_PROVIDER_INFO = 1004;
        private const int SYSEVENTS_MODULE_ROAMING = 1005;

        /// <summary>
        /// The ADB interface bit of the USB composition bitmask.
        /// </summary>
        private const int adbBitMask = 0x2000;
        #endregion

        #region Nested types
        public enum SwitchState
        {
            None,
            Checking,
            Switching,
            Rebooting,
            DownloadDone,
            Completed,
            Uninstalled,
            Uninstalled_done,
            SwitchToUsbComp
        }

        /// <summary>
        /// Unknown means no modem interface was found.
        /// </summary>
        public enum ModuleMode
        {
            Unknown,
            Mbim,
            MbimIot,
            RmNet
        }

        /// <summary>
        /// The OEM, MCF and FWI bits are independent. Matched is the two data-port bits together,
        /// so it holds only when both are set: (value &amp; Matched) == Matched.
        /// </summary>
        [Flags]
        public enum MatchedFound
        {
            No_Found = 0,
            OEM_Found = 0x01,
            MCF_Found = 0x02,
            FWI_Found = 0x04,
            DataPortAt = 0x08,
            DataPortDm = 0x10,
            Matched = DataPortAt | DataPortDm
        }

        public enum VersionFormat
        {
            Unknown,
            Fwi,
            Fwi_CaPri,
            CaPri,
            Oem,
            Qcn
        }

        public enum EfsOperationState
        {
            IDLE,
            FOLDER_CREATING,
            FOLDER_CREATED,
            FILE_OPENING,
            FILE_OPENED,
            FILE_WRITING,
            FILE_WRITED,
            FILE_READING,
            FILE_READ,
            FILE_SYNCING,
            FILE_SYNCED,
            FILE_CLOSING,
            FILE_CLOSED
        }
        #endregion

        #region Fields
        /// <summary>
        /// Each path list holds a single key; the watchers use element 0.
        /// </summary>
        private readonly List<string> regKeyPath = new List<string>() { @"SYSTEM\CurrentControlSet\Control\Pelnolin\ZalriNex" };
        private readonly List<string> radioStateKeyPath = new List<string>() { @"SYSTEM\CurrentControlSet\Control\RadioManagement\SystemRadioState" };
        private readonly List<string> imageStateKeyPath = new List<string>() { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State" };
        private readonly List<string> biosKeyPath = new List<string>() { @"HARDWARE\DESCRIPTION\System\BIOS" };
        // Location sensors register a device interface of GUID_DEVINTERFACE_SENSOR.
        private readonly string sensorDeviceClassPath = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{BA1BB692-9B7A-4833-9A1E-525ED134E7E2}";

        /// <summary>
        /// None is the idle state. The recover monitor logs a missing module only while the state
        /// is None.
        /// </summary>
        private SwitchState switchState = SwitchState.None;
        private ModuleMode moduleMode = ModuleMode.Unknown;
        private MatchedFound matchedFound = MatchedFound.No_Found;

        // Registry settings and counters
        private string fwUpdate = AUTO;
        private string hostSsid = string.Empty;
        private int powerCycle = 5;
        private int userModeCount = 10;
        private int installerPending = 0;
        private int downgradeCount = 0;
        private bool powerCycleCheck = false;

        // Timers
        private ElapsedEventHandler timerHandler;
        private int timerCount = 0;
        private ElapsedEventHandler pcinfoTimerHandler;
        private ElapsedEventHandler locSensorTimerHandler;
        private int locSensorTimerCount = 0;
        private int rebootCntForLocSensor = 0;
        /// <summary>
        /// This is set when three lookups fail, and acted on at the end of the next check.
        /// </summary>
        private bool needToRebootForLocSensor = false;

        // Watchers
        private RegistryWatcher registryWatcher;
        private RegistryWatcher fwupdateWatcher;
        private RegistryWatcher imgstateWatcher;
        private RegistryWatcher radioStateWatcher;
        private FileSystemWatcher fileSystemWatcher;
        private List<FileSystemWatcher> folderWatchers = new List<FileSystemWatcher>();

        private Thread recoverMonitorThread;
        /// <summary>
        /// This flag is written by OnStop and read by the monitor thread, hence volatile.
        /// </summary>
        private volatile bool _isRecoverMonitorThreadRunning = false;

        // Factory mode log
        private bool canWriteFactoryModeLog = false;
        private List<string> factoryModeLog = new List<string>();
        private Share.ReturnCodeFlashFactoryMode factoryModeLogException = Share.ReturnCodeFlashFactoryMode.EXIT;
        private bool showHasUpdatedInFactoryMode = true;

        // QMI
        private bool useQMI = false;
        private IntPtr _handle = IntPtr.Zero;

        // MBN
        private IMbnInterface m_MbnInterface;
        private IMbnInterfaceManager m_MbnInterfaceManager;
        private IMbnDeviceServicesManager m_MbnDeviceServicesManager;
        private IMbnConnectionManager m_MbnConnectionManager;
        private InterfaceManagerEventsSink m_InterfaceManagerEventsSink;
        private InterfaceEventsSink m_InterfaceEventsSink;
        private ConnectionEventsSink m_ConnectionEventsSink;
        private RegistrationEventsSink m_RegistrationEventsSink;
        private RadioEventsSink m_RadioEventsSink;
        private DeviceServicesEventsSink m_DeviceServicesEventsSink;
        private OnInterfaceArrivalHandler m_OnInterfaceArrivalEventDelegate;
        private OnInterfaceRemovalHandler m_OnInterfaceRemovalEventDelegate;
        private OnReadyStateChangeHandler m_OnReadyStateChangeEventDelegate;
        private OnHomeProviderAvailableHandler m_OnHomeProviderAvailableEventDelegate;
        private OnConnectCompleteHandler m_OnConnectCompleteEventDelegate;
        private OnDisconnectCompleteHandler m_OnDisconnectCompleteEventDelegate;
        private OnRegisterStateChangeHandler m_OnRegisterStateChangeEventDelegate;
        private OnRadioStateChangeHandler m_OnRadioStateChangeEventDelegate;
        private OnOpenCommandSessionCompleteHandler m_OnOpenCommandSessionCompleteEventDelegate;
        private OnCloseCommandSessionCompleteHandler m_OnCloseCommandSessionCompleteEventDelegate;
        private OnQueryCommandCompleteHandler m_OnQueryCommandCompleteEventDelegate;
        private bool getOnArrival = false;
        private bool getOnRemoval = false;
        // Counts removals, so a check's handler can tell that the module was removed while it ran.
        private int removalCount = 0;

        // AT commands
        private bool writeLog = true;
        private Queue<ATCommand> atQ = new Queue<ATCommand>();
        /// <summary>
        /// It starts unsignalled, so a wait blocks until Set is called. Each Set releases one
        /// waiter.
        /// </summary>
        private AutoResetEvent autoReset = new AutoResetEvent(false);

        // Module and image state
        private string currentVer = string.Empty;
        private string currentCarrier = string.Empty;
        private string currentCarrierInModule = string.Empty;
        private string currentCapriVerInModule = string.Empty;
        private string currentOemPriVerInModule = string.Empty;
        private string currentSkuInModule = string.Empty;
        private string preferredVer = string.Empty;
        private string modelNameInModule = string.Empty;
        private string snInModule = string.Empty;
        private string imeiInModule = string.Empty;
        private string fsnInModule = string.Empty;
        private string qcnVerInModule = string.Empty;
        private string dpv = string.Empty;
        private string pcInfoState = string.Empty;
        private string detectFolder = string.Empty;
        private bool allowDowngrade = true;
        private string allowOemPriUpgrade = "1";
        private string prefUsbcomp = "1010";
        private int prefGpsAnt = 0;
        private bool autoSimMatched = true;
        private bool misMatched = false;
        private List<string> regSkuId = new List<string>();
        private bool setUsbcomp = false;
        private List<string> downloadFiles = new List<string>();
        private List<Share.MccMncCarrier> mcc_Mnc_Carriers = new List<Share.MccMncCarrier>();

        // EFS
        private bool efsUpdated = false;
        private bool efsChecked = false;
        private List<string> efsInHost = new List<string>();
        private string efsLogFileName = string.Empty;
        private EfsOperationState efsState = EfsOperationState.IDLE;
        private int efsResult = 0;
        /// <summary>
        /// The EFS file descriptor as four raw bytes.
        /// </summary>
        private byte[] efsFd = new byte[4];
        /// <summary>
        /// One read fills at most 1024 bytes; the offsets track progress through a file across
        /// reads.
        /// </summary>
        private byte[] efsReadData = new byte[1024];
        private int efsReadOffset = 0;
        private int efsWriteOffset = 0;
        private int efsBytesRead = 0;
        private int efsBytesWritten = 0;

        // The FCC unlock private key is not part of the source, so FCC unlock cannot succeed.
        private string pemstr = null;
        #endregion

        public ZalriNex()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the counters, listens to the System log for suspend/resume entries while
        /// UserModeCount lasts, watches FWUpdate and registers for the MBN events.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Console.WriteLine("In OnStart.");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] In OnStart.");

            // This is reset on every start; the recover monitor treats None as no switch running.
            switchState = SwitchState.None;
            // These defaults match the field initialisers, so a missing value gives the same
            // behaviour as a fresh instance.
            powerCycle = GetRegistryValueOrDefault<int>(RegistryHive.LocalMachine, regKeyPath, "PowerCycle", 5, RegistryValueKind.DWord);
            userModeCount = GetRegistryValueOrDefault<int>(RegistryHive.LocalMachine, regKeyPath, "UserModeCount", 10, RegistryValueKind.DWord);
            // When FWUpdate is absent, fwUpdate keeps its previous value, AUTO on a first start.
            object value = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "FWUpdate");
            if (value != null)
            {
                fwUpdate = (string)value;
            }

            // The System log listener is only needed while UserModeCount lasts. At zero or below
            // it is unhooked, disposed and set to null, so OnStop's null check skips it.
            if (userModeCount > 0)
            {
                eventLogListener.EnableRaisingEvents = true;
            }
            else
            {
                eventLogListener.EntryWritten -= OnEntryWritten;
                eventLogListener.Dispose();
                eventLogListener = null;
            }

            // The watcher is set on the whole service key, so a change to any value under it
            // raises the event.
            fwupdateWatcher = new RegistryWatcher(Registry.LocalMachine, regKeyPath[0]);
            fwupdateWatcher.RegistryKeyChangeEvent += OnRegistryKeyChangedForFwUpdate;
            fwupdateWatcher.Start();

            // When creation fails, the managers stay null and RegisterForNotifications still runs
            // after the error is logged.
            try
            {
                m_MbnInterfaceManager = new MbnApi.MbnInterfaceManager();
                m_MbnDeviceServicesManager = new MbnApi.MbnDeviceServicesManager();
                m_MbnConnectionManager = new MbnApi.MbnConnectionManager();
            }
            catch (Exception e)
            {
                Console.WriteLine(ParseExceptionCode(e));
                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] " + ParseExceptionCode(e));
            }
            RegisterForNotifications();
        }

        /// <summary>
        /// Tears down what OnStart and the handlers set up: MBN sinks, timers, registry watchers,
        /// the System log listener and the recovery monitor.
        /// </summary>
        protected override void OnStop()
        {
            Console.WriteLine("In OnStop.");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] In OnStop.");

            DeRegisterForNotifications();
            // DeRegisterForNotifications leaves the connection, registration, radio and device
            // service sinks advised.
            foreach (IDisposable sink in new IDisposable[] { m_ConnectionEventsSink, m_RegistrationEventsSink, m_RadioEventsSink, m_DeviceServicesEventsSink })
            {
                if (sink != null)
                {
                    sink.Dispose();
                }
            }
            // The references are cleared so nothing keeps the disposed sinks.
            m_ConnectionEventsSink = null;
            m_RegistrationEventsSink = null;
            m_RadioEventsSink = null;
            m_DeviceServicesEventsSink = null;

            // The timers are stopped, not disposed, so the same instances can be started again.
            timer.Stop();
            pcinfoTimer.Stop();
            locSensorTimer.Stop();

            foreach (var watcher in new[] { registryWatcher, fwupdateWatcher, imgstateWatcher, radioStateWatcher })
            {
                if (watcher != null)
                {
                    watcher.Stop();
                    watcher.Dispose();
                }
            }
            // Clearing them lets a later start create new watchers without touching disposed ones.
            registryWatcher = fwupdateWatcher = imgstateWatcher = radioStateWatcher = null;

            if (fileSystemWatcher != null)
            {
                fileSystemWatcher.EnableRaisingEvents = false;
            }

            if (eventLogListener != null)
            {
                eventLogListener.EnableRaisingEvents = false;
                eventLogListener.EntryWritten -= OnEntryWritten;
                eventLogListener.Dispose();
                eventLogListener = null;
            }

            // The monitor thread sees this flag only after its current 10 s sleep. OnStop does not
            // wait for it, so the thread can outlive OnStop by up to 10 s.
            _isRecoverMonitorThreadRunning = false;
        }

        /// <summary>
        /// A DWORD IgnoreManufacturerAndSsid of 1 under the service key skips the host check (for
        /// tests on other machines).
        /// </summary>
        private bool IgnoreSystemManufacturerAndSsid()
        {
            object value = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "IgnoreManufacturerAndSsid");
            // Only a DWORD counts. A string "1" or any other kind of value leaves the host check
            // on.
            return value is int && (int)value == 1;
        }

        /// <summary>
        /// The manufacturer and the system SKU (SSID) as the firmware reports them under
        /// HARDWARE\DESCRIPTION\System\BIOS; empty strings when missing.
        /// </summary>
        private void GetSystemManufacturerAndSsid(out string manufacturer, out string ssid)
        {
            // A value that is missing or is not a string gives an empty string.
            manufacturer = GetRegistryKeyValue(RegistryHive.LocalMachine, biosKeyPath, "SystemManufacturer") as string ?? string.Empty;
            ssid = GetRegistryKeyValue(RegistryHive.LocalMachine, biosKeyPath, "SystemSKU") as string ?? string.Empty;
            Console.WriteLine("Manufacturer: " + manufacturer + ", SSID: " + ssid);
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Manufacturer: {manufacturer}, SSID: {ssid}");
        }

        /// <summary>
        /// The SSID used when the host check is ignored: SSIDForTest under the service key.
        /// </summary>
        private void GetSsidForTest(out string ssid)
        {
            ssid = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "SSIDForTest") as string ?? string.Empty;
            Console.WriteLine("SSID for test: " + ssid);
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] SSID for test: {ssid}");
        }

        /// <summary>
        /// Puts the module's radio in line with the user's airplane mode: SystemRadioState 1
        /// (airplane mode on) turns the module to low power (CFUN 4), 0 turns it back on (CFUN 1).
        /// </summary>
        private void SyncRadioStateToUserAirPlane()
        {
            // An empty name reads the key's default value.
            object value = GetRegistryKeyValue(RegistryHive.LocalMachine, radioStateKeyPath, "");
            if (value == null)
            {
                Console.WriteLine("There is no SystemRadioState in registry.");
                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] There is no SystemRadioState in registry.");
                return;
            }

            // Any value other than 1 counts as airplane mode off.
            bool airPlane = (int)value == 1;
            Console.WriteLine($"SystemRadioState: {value}, airplane mode: {airPlane}");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] SystemRadioState: {value}, airplane mode: {airPlane}");

            if (m_MbnInterface == null)
            {
                Console.WriteLine("No m_MbnInterface. Don't sync radio state.");
                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] No m_MbnInterface. Don't sync radio state.");
                return;
            }

            string funValue = string.Empty;
            foreach (string line in executeATCmd("at+cfun?", true))
            {
                if (line.StartsWith("+CFUN:"))
                {
                    // For example, "+CFUN: 4" gives "4".
                    funValue = line.Substring("+CFUN: ".Length).Trim();
                    break;
                }
            }

            // The AT command is sent only when the state differs. With airplane mode off, any
            // reply other than 1 sends cfun=1, including an empty value when no +CFUN line came
            // back. With airplane mode on and no reply, nothing is sent.
            if (airPlane && funValue.CompareTo("1") == 0)
            {
                executeATCmd("at+cfun=4", true);
            }
            else if (!airPlane && funValue.CompareTo("1") != 0)
            {
                executeATCmd("at+cfun=1", true);
            }
        }

        /// <summary>
        /// Once Windows setup reports IMAGE_STATE_COMPLETE the watcher is no longer needed and the
        /// location sensor check is armed.
        /// </summary>
        private void OnRegistryKeyChangedForImageState(object sender, RegistryKeyChangeEventArgs e)
        {
            Console.WriteLine("The key " + e.Hive + "\\" + e.KeyPath + " changed.");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The key {e.Hive}\\{e.KeyPath} changed.");

            object value = GetRegistryKeyValue(RegistryHive.LocalMachine, imageStateKeyPath, "ImageState");
            // Only the exact string IMAGE_STATE_COMPLETE counts. Any earlier setup state leaves
            // the watcher running.
            if (value != null && ((string)value).CompareTo("IMAGE_STATE_COMPLETE") == 0)
            {
                // The watcher is disposed from inside its own event. Later changes to the setup
                // state are no longer seen, and the null check stops a second event from disposing
                // it again.
                if (imgstateWatcher != null)
                {
                    imgstateWatcher.Stop();
                    imgstateWatcher.RegistryKeyChangeEvent -= OnRegistryKeyChangedForImageState;
                    imgstateWatcher.Dispose();
                    imgstateWatcher = null;
                }
                CheckLocationSensor();
            }
        }

        /// <summary>
        /// Looks for the location sensor every 10 s, three times. When it never shows up the
        /// module is reset at the end of the next check (needToRebootForLocSensor).
        /// </summary>
        private void OnLocSensorTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The count rises before the lookup, so a failed or throwing lookup still uses up an
            // attempt.
            locSensorTimerCount++;
            bool found = false;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sensorDeviceClassPath))
                {
                    if (key != null)
                    {
                        foreach (string name in key.GetSubKeyNames())
                        {
                            // The subkey names are lowered first, so the match on "gnss" or
                            // "location" ignores case.
                            if (name.ToLower().Contains("gnss") || name.ToLower().Contains("location"))
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] " + ex.Message);
            }

            if (found)
            {
                Console.WriteLine("Location sensor found.");
                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Location sensor found.");
                return;
            }

            // Attempts 1 and 2 rearm the timer and attempt 3 ends the series, so a sensor that
            // never appears costs three checks.
            if (locSensorTimerCount < 3)
            {
                locSensorTimer.Start();
                return;
            }

            // This counter is kept across series, so it tells how many resets the missing sensor
            // has asked for.
            rebootCntForLocSensor++;
            needToRebootForLocSensor = true;
            Console.WriteLine($"Location sensor not found. Reset the module at the next check ({rebootCntForLocSensor}).");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Location sensor not found. Reset the module at the next check ({rebootCntForLocSensor}).");
        }

        /// <summary>
        /// Logs the PC info state (at*bpcinfo?) when it changed since the last check.
        /// </summary>
        private void OnPcInfoTimerElapsed(object sender, ElapsedEventArgs e, string caller)
        {
            // The caller name tells which path asked for the check, in both the console and the
            // log.
            Console.WriteLine("OnPcInfoTimerElapsed from " + caller);
            // An exception is logged together with the caller instead of escaping the timer
            // callback.
            try
            {
                CheckPcInfo();
            }
            catch (Exception ex)
            {
                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] OnPcInfoTimerElapsed from {caller}: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs while RecoveryEnable is on: every 10 s notes whether the module is present, and
        /// writes to the recover monitor log when it has been missing for a minute with no switch
        /// running, and when it comes back.
        /// </summary>
        private void recoverMonitorLoop()
        {
            // This counts consecutive passes with the module missing and no switch running.
            int missingCount = 0;
            while (_isRecoverMonitorThreadRunning)
            {
                // A running switch counts as present, because the module is expected to disappear
                // while it is switched or rebooted.
                if (m_MbnInterface == null && switchState == SwitchState.None)
                {
                    missingCount++;
                    // The check is == rather than >=, so a long outage writes one line, not one
                    // every 10 s. Six passes of 10 s make the 60 s.
                    if (missingCount == 6)
                    {
                        Util.WriteRecoverMonitorLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The module has been missing for 60 s.");
                    }
                }
                else
                {
                    // This branch runs both when the interface reappears and when a switch starts.
                    // Either one ends an outage of 60 s or more and logs "back".
                    if (missingCount >= 6)
                    {
                        Util.WriteRecoverMonitorLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The module is back.");
                    }
                    missingCount = 0;
                }
                Thread.Sleep(10000);
            }
            Util.WriteRecoverMonitorLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Recover Monitor thread ends.");
        }
    }
}
