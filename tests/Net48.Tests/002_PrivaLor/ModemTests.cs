using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using Microsoft.Win32;
using PrivaLor;
using Xunit;

namespace Net48.Tests.PrivaLor
{
    /// <summary>
    /// ZalriNex (002) started as the service host starts it (OnStart), with the modem stand-in of
    /// stubs/Modem driven through $STANDIN_HOME/modem/modem.ini; effects read back from the event
    /// logs (Mono local event log), the stand-in's at.log and state file, and the registry.
    /// </summary>
    [Collection("StandIn")]
    public class ModemTests : IDisposable
    {
        const string ServiceKey = @"SYSTEM\CurrentControlSet\Control\Pelnolin\ZalriNex";
        const string HostVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        const string EuiccKey = @"SOFTWARE\Microsoft\Wlpasvc\OEM\eUICCs\DiscoveryServers\Default\lpads.vzw.otgeuicc.com";
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        readonly string home = Path.Combine(Path.GetTempPath(), "modem-" + Guid.NewGuid().ToString("N"));
        readonly long serviceLogStart = ServiceLogEnd();
        ZalriNex service;

        public ModemTests()
        {
            // Mono keeps the first registry root of the process: every 002 test shares it.
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "standin-002-tests", "registry"));
            Environment.SetEnvironmentVariable("STANDIN_HOME", home);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(home, "eventlog"));
            foreach (string key in new[] { ServiceKey, HostVersionKey, EuiccKey })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Modem("present=0");
        }

        public void Dispose()
        {
            if (service != null)
            {
                Call("OnStop");
                // Mono's local event log throws from Close once its watcher was switched off, and
                // would do so from the finalizer.
                var listener = Field("eventLogListener") as System.Diagnostics.EventLog;
                if (listener != null)
                {
                    try { listener.Dispose(); } catch (ObjectDisposedException) { }
                    GC.SuppressFinalize(listener);
                }
                service.Dispose();
            }
            Directory.Delete(home, true);
        }

        void Modem(params string[] lines)
        {
            string file = Path.Combine(home, "modem", "modem.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file + ".tmp", lines);
            if (File.Exists(file))
                File.Replace(file + ".tmp", file, null);
            else
                File.Move(file + ".tmp", file);
        }

        string ModemFile(string name)
        {
            return ReadShared(Path.Combine(home, "modem", name));
        }

        /// The text of a file that the service or a stand-in may be appending to, from offset on. It
        /// is opened sharing writing as well: under Mono a reader that shares only reading makes
        /// their appends fail.
        internal static string ReadShared(string file, long offset = 0)
        {
            if (!File.Exists(file))
                return "";
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Position = Math.Min(offset, stream.Length);
                return reader.ReadToEnd();
            }
        }

        static void Set(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        static object Get(string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ServiceKey))
                return k?.GetValue(name);
        }

        object Call(string method, params object[] args)
        {
            return typeof(ZalriNex).GetMethod(method, Any).Invoke(service, args);
        }

        object Field(string name)
        {
            return typeof(ZalriNex).GetField(name, Any).GetValue(service);
        }

        void Start()
        {
            service = new ZalriNex();
            Call("OnStart", new object[] { new string[0] });
        }

        string EventLog(string log)
        {
            string dir = Path.Combine(home, "eventlog", log);
            return Directory.Exists(dir) ? string.Join("\n", Directory.GetFiles(dir, "*.log").Select(File.ReadAllText)) : "";
        }

        internal static string ServiceLogFile()
        {
            return Path.Combine(global::PrivaLor.Utility.Util.LogFolder, "ZalriNex " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
        }

        internal static long ServiceLogEnd()
        {
            var file = new FileInfo(ServiceLogFile());
            return file.Exists ? file.Length : 0;
        }

        /// What the service logged since the test began.
        string ServiceLog()
        {
            return ReadShared(ServiceLogFile(), serviceLogStart);
        }

        static int Occurrences(string text, string what)
        {
            return text.Split(new[] { what }, StringSplitOptions.None).Length - 1;
        }

        static void WaitFor(Func<bool> condition, string what)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out waiting for " + what);
        }

        /// Arrival, provider, roaming, radio, ready, connection and removal reach the handlers.
        [Fact]
        public void ModemEventsAreLoggedAsTheHandlersSay()
        {
            Start();
            Modem("present=1", "ready=INITIALIZED", "provider_id=310410", "provider_name=AT&T");
            WaitFor(() => EventLog("Application").Contains("The module is arrival. switchState: None, state: MBN_READY_STATE_INITIALIZED")
                && EventLog("RallaNex").Contains("The module is arrival."), "arrival entries");
            WaitFor(() => Field("m_MbnInterface") != null, "ready state handler");

            Modem("present=1", "ready=INITIALIZED", "provider_id=44010", "provider_name=Docomo", "register=ROAMING", "radio_sw=OFF", "connected=1");
            WaitFor(() => EventLog("RallaNex").Contains("Home Provider: Docomo\nProvider ID: 44010"), "provider entry");
            WaitFor(() => EventLog("RallaNex").Contains("The module is on roaming."), "roaming entry");
            WaitFor(() => EventLog("RallaNex").Contains("The module is connection."), "connection entry");
            WaitFor(() => ServiceLog().Contains("ProcessOnRadioStateChange, ***** SoftwareRadioState: MBN_RADIO_OFF"), "radio log");

            Modem("present=1", "provider_id=44010", "provider_name=Docomo", "register=HOME", "ready=SIM_NOT_INSERTED");
            WaitFor(() => ServiceLog().Contains("state: MBN_READY_STATE_SIM_NOT_INSERTED, getOnArrival: False"), "ready state log");
            Assert.Equal(1, Occurrences(EventLog("RallaNex"), "The module is on roaming."));

            Modem("present=0");
            // The handler logs the removal first and clears the interface last.
            WaitFor(() => EventLog("Application").Contains("The module is removal.") && Field("m_MbnInterface") == null, "removal entry, interface cleared");
        }

        /// FCC unlock: the challenge is asked for, no answer can be made without the key, the modem stays locked.
        [Fact]
        public void FccUnlockIsAttemptedAndRefused()
        {
            Set(ServiceKey, "IgnoreManufacturerAndSsid", 1);
            Set(ServiceKey, "SSIDForTest", "0C1A");
            Start();
            Modem("present=1", "ready=INITIALIZED", "fcc_locked=1");
            WaitFor(() => ModemFile("at.log").Contains("at*bauth?"), "FCC challenge");
            Thread.Sleep(1500);

            Assert.DoesNotContain("at*bauth=", ModemFile("at.log"));
            Assert.Contains("fcc_locked=1", ModemFile("modem.ini"));
            Assert.DoesNotContain("FCC unlock successfully.", EventLog("Application"));

            // The refused check holds off no later one: the next ready event checks again, and so
            // does the module plugged back unlocked.
            Modem("present=1", "ready=OFF", "fcc_locked=1");
            WaitFor(() => ServiceLog().Contains("MBIM device is off. Do nothing."), "the module off");
            Modem("present=1", "ready=INITIALIZED", "fcc_locked=1");
            const string check = "OnReadyState: It is ready to check image switching.";
            WaitFor(() => Occurrences(ServiceLog(), check) == 2 && Occurrences(ModemFile("at.log"), "at*bauth?") == 2, "the second check");
            Modem("present=0");
            WaitFor(() => EventLog("Application").Contains("The module is removal."), "removal");
            Modem("present=1", "ready=INITIALIZED", "fcc_locked=0");
            WaitFor(() => Occurrences(ServiceLog(), check) == 3 && ModemFile("at.log").Contains("at*bpcinfo?"), "the unlocked module's check");
        }

        /// IoT disabled on a black-listed host, test profile deletion counted down, eUICC key written.
        [Fact]
        public void IotTestProfileAndEuiccActOnModemAndRegistry()
        {
            Set(ServiceKey, "IgnoreManufacturerAndSsid", 1);
            Set(ServiceKey, "SSIDForTest", "0C2E");
            Set(ServiceKey, "Testprofile_Delete_Counter", 1);
            Set(HostVersionKey, "DisplayVersion", "24H2");
            Set(HostVersionKey, "CurrentBuild", "26100");
            Set(HostVersionKey, "UBR", 800);
            Start();
            Modem("present=1", "ready=INITIALIZED", "fcc_locked=0", "testprof=0", "iot_disable_mode=0");
            // The check ends (switchState None) once the deletion was sent.
            WaitFor(() => ModemFile("modem.ini").Contains("testprof=1") && (int)Field("switchState") == 0, "test profile deletion");

            Assert.Contains("iot_disable_mode=1", ModemFile("modem.ini"));
            Assert.Equal(0, Get("Testprofile_Delete_Counter"));
            Assert.Equal(2, Get("Testprofile_Deletion_Done"));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(EuiccKey));
        }

        /// The PC info entry once the module is checked, then from the 60 s timer only when the state changed.
        [Fact]
        public void PcInfoIsLoggedThenRecheckedEveryMinute()
        {
            Set(ServiceKey, "IgnoreManufacturerAndSsid", 1);
            Set(ServiceKey, "SSIDForTest", "0C1A");
            Start();
            Modem("present=1", "ready=INITIALIZED", "fcc_locked=0", "cfun=1");
            WaitFor(() => EventLog("RallaNex").Contains("State: Online"), "PC info entry");
            System.Timers.Timer pcinfoTimer = (System.Timers.Timer)Field("pcinfoTimer");
            WaitFor(() => pcinfoTimer.Enabled, "PC info timer");

            Modem("present=1", "ready=INITIALIZED", "fcc_locked=0", "cfun=4");
            var tick = (ElapsedEventHandler)Field("pcinfoTimerHandler");
            tick(pcinfoTimer, null);
            Assert.Contains("State: LPM", EventLog("RallaNex"));
            // An unchanged state writes no new entry.
            int entries = Directory.GetFiles(Path.Combine(home, "eventlog", "RallaNex"), "*.log").Length;
            tick(pcinfoTimer, null);
            Assert.Equal(entries, Directory.GetFiles(Path.Combine(home, "eventlog", "RallaNex"), "*.log").Length);
        }

        /// IMbnInterface's methods sit in their native vtable slots: after IUnknown's three come
        /// InterfaceID, GetInterfaceCapability, GetSubscriberInformation, GetReadyState, InEmergencyMode
        /// and GetHomeProvider.
        [Fact]
        public void MbnInterfaceMethodsKeepTheirNativeSlots()
        {
            Type mbnInterface = typeof(ZalriNex).Assembly.GetType("MbnApi.IMbnInterface");
            Assert.Equal(6, Marshal.GetComSlotForMethodInfo(mbnInterface.GetMethod("GetReadyState")));
            Assert.Equal(8, Marshal.GetComSlotForMethodInfo(mbnInterface.GetMethod("GetHomeProvider")));
        }

        /// A ready state event while a check is under way (its handler stopped the timer) starts no second check.
        [Fact]
        public void ReadyStateDuringACheckStartsNoSecondCheck()
        {
            Set(ServiceKey, "IgnoreManufacturerAndSsid", 1);
            Set(ServiceKey, "SSIDForTest", "0C1A");
            Start();
            FieldInfo state = typeof(ZalriNex).GetField("switchState", Any);
            state.SetValue(service, Enum.Parse(state.FieldType, "Checking"));
            Modem("present=1", "ready=INITIALIZED", "fcc_locked=0");
            WaitFor(() => EventLog("Application").Contains("The module is arrival. switchState: Checking"), "arrival entry");
            Thread.Sleep(6000);
            Assert.DoesNotContain("at*mpcfccauth?", ModemFile("at.log"));
        }

        /// A removal while the module lists its QDLoader (download) port is logged as its crash.
        [Fact]
        public void RemovalIntoTheQdloaderPortIsLoggedAsACrash()
        {
            Start();
            string[] modem = { "manufacturer=Jalsanix Wireless Incorporated", "qdloader_port=Jalsanix Wireless QDLoader Port", "ready=INITIALIZED" };
            Modem(modem.Concat(new[] { "present=1" }).ToArray());
            WaitFor(() => EventLog("RallaNex").Contains("The module is arrival."), "arrival entry");

            Modem(modem.Concat(new[] { "present=0", "qdloader=1" }).ToArray());
            WaitFor(() => EventLog("RallaNex").Contains("InstanceID: 9001\nEntryType: 1\nSource: RallaNex"), "crash entry");
            Assert.Contains("The module is crash.", EventLog("RallaNex"));
            Assert.DoesNotContain("The module is removal.", EventLog("RallaNex"));
        }
    }
}
