using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using PrivaLor;
using Xunit;

namespace Net48.Tests.PrivaLor
{
    /// <summary>
    /// The ZalriNex service itself through its own handlers: OnStart/OnStop, the
    /// registry watchers, the power and session controls and the System log listener, with Mono's
    /// registry and local event log as the machine.
    /// </summary>
    [Collection("StandIn")]
    public class ServiceTests : IDisposable
    {
        const string ServiceKey = @"SYSTEM\CurrentControlSet\Control\Pelnolin\ZalriNex";
        const string RadioKey = @"SYSTEM\CurrentControlSet\Control\RadioManagement\SystemRadioState";
        const string KernelPower = "Microsoft-Windows-Kernel-Power";
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        readonly string home = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));
        readonly long serviceLogStart = ModemTests.ServiceLogEnd();
        readonly ZalriNex service;
        bool started;

        public ServiceTests()
        {
            // Mono keeps the first registry root of the process: every 002 test shares it.
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "standin-002-tests", "registry"));
            Environment.SetEnvironmentVariable("STANDIN_HOME", home);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(home, "eventlog"));
            foreach (string key in new[] { ServiceKey, RadioKey })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Registry.LocalMachine.CreateSubKey(ServiceKey).Close();
            service = new ZalriNex();
        }

        public void Dispose()
        {
            if (started)
                Call("OnStop");
            service.Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(RadioKey, false);
            if (Directory.Exists(home))
                Directory.Delete(home, true);
        }

        static void Set(string name, object value, string key = ServiceKey)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        static object Get(string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ServiceKey))
                return k.GetValue(name);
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
            Call("OnStart", new object[] { new string[0] });
            started = true;
        }

        internal static object Session(SessionChangeReason reason)
        {
            return Activator.CreateInstance(typeof(SessionChangeDescription), Any, null, new object[] { reason, 1 }, null);
        }

        /// An entry as Kernel-Power writes it to the System log.
        static void WriteKernelPower(long id, params string[] strings)
        {
            if (!EventLog.SourceExists(KernelPower))
                EventLog.CreateEventSource(KernelPower, "System");
            EventLog.WriteEvent(KernelPower, new EventInstance(id, 0), strings);
        }

        /// What the service logged since the test began.
        string ServiceLog()
        {
            return ModemTests.ReadShared(ModemTests.ServiceLogFile(), serviceLogStart);
        }

        static void WaitFor(Func<bool> condition, string what)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out waiting for " + what);
        }

        /// OnStart sets up the counters, the watchers, the System log listener and the
        /// MBN sinks; OnStop tears them all down.
        [Fact]
        public void StartSetsUpAndStopTearsDown()
        {
            Start();
            Assert.Equal(5, Get("PowerCycle"));
            Assert.Equal(10, Get("UserModeCount"));
            Assert.True(((EventLog)Field("eventLogListener")).EnableRaisingEvents);
            string[] parts = { "fwupdateWatcher", "radioStateWatcher", "m_InterfaceManagerEventsSink", "m_InterfaceEventsSink",
                "m_ConnectionEventsSink", "m_RegistrationEventsSink", "m_RadioEventsSink" };
            foreach (string name in parts)
                Assert.NotNull(Field(name));

            Call("OnStop");
            started = false;
            foreach (string name in parts)
                Assert.Null(Field(name));
            Assert.Null(Field("eventLogListener"));
            Assert.False(((System.Timers.Timer)Field("pcinfoTimer")).Enabled);
        }

        /// FWUpdate leaving factory mode deletes the factory log; a logon with an
        /// installer pending only watches the key until InstallerPending is 0, reading the counters;
        /// SystemRadioState is synced to the module.
        [Fact]
        public void RegistryChangesReachTheirHandlers()
        {
            string factoryLog = (string)typeof(ZalriNex).GetField("FACTORY_MODE_LOG_PATH", Any).GetValue(null);
            Directory.CreateDirectory(Path.GetDirectoryName(factoryLog));
            File.WriteAllText(factoryLog, "FAIL");
            Set("FWUpdate", "factory");
            Start();
            Set("FWUpdate", "auto");
            WaitFor(() => !File.Exists(factoryLog), "factory log deleted");

            Set("InstallerPending", 1);
            Call("OnSessionChange", Session(SessionChangeReason.SessionLogon));
            Assert.NotNull(Field("registryWatcher"));
            Assert.Equal("None", Field("switchState").ToString());
            Set("PowerCycle", 7);
            Set("InstallerPending", 0);
            WaitFor(() => Field("registryWatcher") == null, "installer watch ended");
            Assert.Equal(7, Field("powerCycle"));
            WaitFor(() => Field("switchState").ToString() == "None", "check ended");

            string modem = Path.Combine(home, "modem", "modem.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(modem));
            File.WriteAllText(modem, "present=1\nready=INITIALIZED\nfcc_locked=0\ncfun=1\n");
            WaitFor(() => Field("m_MbnInterface") != null, "modem arrival");
            Set("", 1, RadioKey);
            WaitFor(() => File.ReadAllText(modem).Contains("cfun=4"), "radio off in airplane mode");
        }

        /// Suspend/resume counted from the Kernel-Power 506/507 entries and from the
        /// power controls; resume and logon start a check and launch the notifier.
        [Fact]
        public void SuspendResumeAndLogonCountAndStartACheck()
        {
            Start();
            WriteKernelPower(506, "1");
            WaitFor(() => 1.Equals(Get("Suspend")), "suspend flag");
            WriteKernelPower(507, "", "", "", "", "", "", "", "", "", "7");
            // The handler's field is watched while it reads the registry: Mono's registry loses a read
            // of a key whose equal, opened in another thread, is closed meanwhile.
            WaitFor(() => 9.Equals(Field("userModeCount")), "counted resume");
            WaitFor(() => Get("Suspend") == null, "suspend flag removed");
            Assert.Equal(4, Get("PowerCycle"));
            Assert.Equal(9, Get("UserModeCount"));

            Call("OnPowerEvent", PowerBroadcastStatus.Suspend);
            Assert.Equal(1, Get("Suspend"));
            Call("OnPowerEvent", PowerBroadcastStatus.ResumeAutomatic);
            Assert.Equal(3, Get("PowerCycle"));
            Assert.Equal(8, Get("UserModeCount"));
            Assert.Contains("Launch ZalriNexNotifier in OnPowerEvent()", ServiceLog());

            Call("OnPowerEvent", PowerBroadcastStatus.Suspend);
            Call("OnSessionChange", Session(SessionChangeReason.SessionLogon));
            Assert.Equal(2, Get("PowerCycle"));
            Assert.Equal(7, Get("UserModeCount"));
            Assert.Contains("Launch ZalriNexNotifier in OnSessionChange()", ServiceLog());
            Assert.Equal("None", Field("switchState").ToString());
        }

        /// Logging off while the logon's readiness poll waits ends its check, so the next logon checks again.
        [Fact]
        public void LogoffDuringTheReadinessPollEndsTheCheck()
        {
            Set("IgnoreManufacturerAndSsid", 1);
            Set("SSIDForTest", "0C1A");
            string modem = Path.Combine(home, "modem", "modem.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(modem));
            File.WriteAllText(modem, "present=1\nready=OFF\nat_ready=0\n");
            Start();
            Call("OnSessionChange", Session(SessionChangeReason.SessionLogon));
            WaitFor(() => ((System.Timers.Timer)Field("timer")).Enabled, "readiness poll");
            Assert.Equal("Checking", Field("switchState").ToString());

            Call("OnSessionChange", Session(SessionChangeReason.SessionLogoff));
            Assert.Equal("None", Field("switchState").ToString());
        }

        /// The last UserModeCount tears the System log listener down: later entries are not counted.
        [Fact]
        public void LastUserModeCountStopsListeningToTheSystemLog()
        {
            Set("UserModeCount", 1);
            Start();
            WriteKernelPower(506, "1");
            WriteKernelPower(507, "", "", "", "", "", "", "", "", "", "7");
            WaitFor(() => 0.Equals(Field("userModeCount")) && Field("eventLogListener") == null, "last count");

            WriteKernelPower(506, "1");
            Thread.Sleep(1000);
            Assert.Null(Get("Suspend"));
        }
    }
}
