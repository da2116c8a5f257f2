using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using PrivaLor;
using Xunit;

namespace Net48.Tests.PrivaLor
{
    /// <summary>
    /// Image switching through ZalriNex's own handlers: the modem stand-in
    /// ($STANDIN_HOME/modem/modem.ini) raises arrival and ready state, the service flashes an
    /// images.zip through adb_tool/fastboot.exe (the stand-in of stubs/fastboot) and writes the
    /// notifier's markers into %ProgramData%\RallaNex.
    /// </summary>
    [Collection("StandIn")]
    public class ImageTests : IDisposable
    {
        const string ServiceKey = @"SYSTEM\CurrentControlSet\Control\Pelnolin\ZalriNex";
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly string Markers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RallaNex");
        static readonly string[] MarkerNames = { "start.txt", "start_downgrade.txt", "downloading.txt", "end.txt", "rebooted.txt", "no_device.txt",
            "failed.txt", "factory_update_failed.txt", "factory_has_updated.txt", "factory_update_completed.txt", "del_test_profile.txt" };

        readonly string home = Path.Combine(Path.GetTempPath(), "image-" + Guid.NewGuid().ToString("N"));
        ZalriNex service;
        Process notifier;

        public ImageTests()
        {
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "standin-002-tests", "registry"));
            Environment.SetEnvironmentVariable("STANDIN_HOME", home);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(home, "eventlog"));
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            Directory.CreateDirectory(Markers);
            foreach (string name in MarkerNames.Concat(new[] { "downgrade_agree.txt", "downgrade_disagree.txt", "downgrade_timeout.txt" }))
                File.Delete(Path.Combine(Markers, name));
            Modem("present=0");
        }

        public void Dispose()
        {
            if (service != null)
            {
                // A pass left running would send its commands into the next test's modem.
                PassEnded();
                Call("OnStop");
                var listener = Field("eventLogListener") as EventLog;
                if (listener != null)
                {
                    try { listener.Dispose(); } catch (ObjectDisposedException) { }
                    GC.SuppressFinalize(listener);
                }
                service.Dispose();
            }
            if (notifier != null)
            {
                notifier.Kill();
                notifier.WaitForExit();
            }
            Directory.Delete(home, true);
        }

        void Modem(params string[] lines)
        {
            string file = Path.Combine(home, "modem", "modem.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file + ".tmp", lines);
            if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
            else File.Move(file + ".tmp", file);
        }

        string ModemFile(string name)
        {
            return ModemTests.ReadShared(Path.Combine(home, "modem", name));
        }

        object Call(string method, params object[] args) { return typeof(ZalriNex).GetMethod(method, Any).Invoke(service, args); }

        object Field(string name) { return typeof(ZalriNex).GetField(name, Any).GetValue(service); }

        static void WaitFor(Func<bool> condition, string what)
        {
            for (int i = 0; i < 900 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out waiting for " + what);
        }

        /// <summary>The service's pass has ended once switchState is None and the modem got no AT command for 1.5 s.</summary>
        bool PassEnded()
        {
            string log = null;
            int quiet = 0;
            for (int i = 0; i < 600 && quiet < 15; i++)
            {
                string now = ModemFile("at.log");
                quiet = (int)Field("switchState") == 0 && now == log ? quiet + 1 : 0;
                log = now;
                Thread.Sleep(100);
            }
            return quiet == 15;
        }

        static bool Marker(string name) { return File.Exists(Path.Combine(Markers, name)); }

        /// <summary>A SOP image as ListAllSOPFiles reads it: 1024-byte header, then the parts.</summary>
        static byte[] Sop(string fw, params string[] carriers)
        {
            var header = new List<string> { "SOPHDR 1", "type=SOP" };
            var parts = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("fw," + fw, "FW " + fw + "\n") };
            foreach (string c in carriers)
            {
                header.Add("carrier=" + c + "," + fw + ",002.010_000");
                parts.Add(new KeyValuePair<string, string>("pri," + c, "PRI " + c + " " + fw + " 002.010_000\n"));
            }
            return Pack(header, parts);
        }

        /// <summary>An OEM PRI image for one SKU.</summary>
        static byte[] OemSop(string sku, string version)
        {
            return Pack(new List<string> { "SOPHDR 1", "type=OEM", "oem=" + sku + "," + version },
                new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("oem," + sku, "OEM " + sku + " " + version + "\n") });
        }

        static byte[] Pack(List<string> header, List<KeyValuePair<string, string>> parts)
        {
            header.AddRange(parts.Select(p => "part=" + p.Key + "," + p.Value.Length));
            byte[] bytes = new byte[1024];
            Encoding.ASCII.GetBytes(string.Join("\n", header) + "\n").CopyTo(bytes, 0);
            return bytes.Concat(Encoding.ASCII.GetBytes(string.Concat(parts.Select(p => p.Value)))).ToArray();
        }

        /// EFS files beside the images, on a modem that has their firmware and PRI: they are written into the
        /// module's EFS over its DM port (one in a folder, in several chunks), EFS_Updated is set and
        /// the module is reset. A later check, with nothing written, does not reset it again.
        [Fact]
        public void EfsFilesBesideTheImagesAreWrittenOverTheDmPort()
        {
            string efs = Path.Combine(home, "images", "EFS");
            Directory.CreateDirectory(Path.Combine(efs, "config"));
            byte[] networks = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 100).Select(i => "310 " + (400 + i) + "\n")));
            File.WriteAllBytes(Path.Combine(efs, "config", "home_networks.txt"), networks);
            File.WriteAllBytes(Path.Combine(efs, "band_pref"), new byte[] { 1, 0, 0, 0 });
            Start("00.00.05.10", null, "ATT");

            WaitFor(() => ModemFile("at.log").Contains("at*breset"), "the module reset after the EFS download");
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(ServiceKey).GetValue("EFS_Updated"));
            Assert.Equal(networks, File.ReadAllBytes(Path.Combine(home, "modem", "efs", "config", "home_networks.txt")));
            Assert.Equal(new byte[] { 1, 0, 0, 0 }, File.ReadAllBytes(Path.Combine(home, "modem", "efs", "band_pref")));

            Assert.True(PassEnded(), "the check after the reset to end");
            Call("OnSessionChange", ServiceTests.Session(SessionChangeReason.SessionLogon));
            Assert.True(PassEnded(), "the check at logon to end");
            string log = ModemFile("at.log");
            Assert.Equal(log.IndexOf("at*breset"), log.LastIndexOf("at*breset"));
        }

        /// An image shorter than its 1024-byte header ends the flash: the state goes back to None, the
        /// user is told and the module is rebooted out of fastboot.
        [Fact]
        public void ShortImageEndsTheFlashAndRebootsTheModule()
        {
            service = new ZalriNex();
            Modem("present=0", "mode=fastboot", "boothold=1");
            string image = Path.Combine(home, "short.sop");
            File.WriteAllBytes(image, new byte[100]);
            Call("runFastbootFlashByNewProcess", new List<string> { image });
            Assert.Equal(0, (int)Field("switchState"));
            Assert.True(Marker("failed.txt"));
            Assert.Contains("mode=mbim", ModemFile("modem.ini"));
        }

        /// misc.mbn is read back from beside the program, whatever the working directory; the slot to
        /// program is none for a build already there, else the first empty one, else the least used.
        [Fact]
        public void MiscSlotTableChoosesTheSlotToProgram()
        {
            Type misc = typeof(ZalriNex).Assembly.GetType("PrivaLor.Utility.MiscDataManager");
            Func<string, object, object> call = (name, arg) => misc.GetMethod(name).Invoke(null, arg == null ? new object[0] : new[] { arg });
            byte[] data = new byte[232];
            string[] builds = { "00.00.04.03", "00.00.03.01", "00.00.04.10" };
            int[] lru = { 5, 2, 7 };
            for (int i = 0; i < 3; i++)
            {
                // Slot i: its build at 112 + 40 i, its LRU count 36 bytes further.
                Encoding.ASCII.GetBytes(builds[i]).CopyTo(data, 112 + 40 * i);
                BitConverter.GetBytes(lru[i]).CopyTo(data, 112 + 40 * i + 36);
            }
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = home;
            try
            {
                call("save_to_local", data);
                Assert.Equal(232, call("load_from_local", null));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            Assert.Equal(-1, call("choose_slot_to_program", "00.00.04.03"));
            Assert.Equal(1, call("choose_slot_to_program", "00.00.05.10"));
            Array.Clear(data, 192, 32);
            call("save_to_local", data);
            call("load_from_local", null);
            Assert.Equal(2, call("choose_slot_to_program", "00.00.05.10"));
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "misc.mbn"));
        }

        /// A DM port reply shorter than the 20-byte read header, while a file is read, is a failed read:
        /// the waiting request is woken.
        [Fact]
        public void ShortReplyWhileReadingIsAFailedRead()
        {
            service = new ZalriNex();
            FieldInfo state = typeof(ZalriNex).GetField("efsState", Any);
            state.SetValue(service, Enum.Parse(state.FieldType, "FILE_READING"));
            Type portType = typeof(ZalriNex).Assembly.GetType("PrivaLor.StandIn.SerialPort");
            object port = Activator.CreateInstance(portType);
            ((List<byte>)portType.GetField("received", Any).GetValue(port)).AddRange(new byte[] { 0x4B, 0x13, 0x04, 0x00, 0, 0, 0, 0, 0x12, 0x34, 0x7E });
            Call("port_DataReceived", port, null);
            Assert.Equal("FILE_READ", state.GetValue(service).ToString());
            Assert.Equal(-4, Field("efsResult"));
            Assert.True(((AutoResetEvent)Field("autoReset")).WaitOne(0));
        }

        /// <summary>
        /// The service as it runs on a Torritix host (SSID 0C1A) with images.zip holding firmware
        /// 00.00.05.10 for ATT and GENERIC (or the carriers given); the modem (FCC unlocked) runs `fw`
        /// on ATT, found from its network 310/410 through the MCC/MNC map. The notifier counts as
        /// running while a process of its name is there. With `oem`, images.zip also holds that OEM
        /// PRI for the host's SKU.
        /// </summary>
        void Start(string fw, string oem = null, params string[] carriers)
        {
            string images = Path.Combine(home, "images");
            Directory.CreateDirectory(images);
            using (ZipArchive zip = ZipFile.Open(Path.Combine(images, "images.zip"), ZipArchiveMode.Create))
            {
                foreach (var entry in new Dictionary<string, byte[]> { { "EM7690_00.00.05.10.sop", Sop("00.00.05.10", carriers.Length > 0 ? carriers : new[] { "ATT", "GENERIC" }) },
                    { "EM7690_OEM.sop", oem == null ? null : OemSop("4131001", oem) } })
                    if (entry.Value != null)
                        using (Stream s = zip.CreateEntry(entry.Key).Open())
                            s.Write(entry.Value, 0, entry.Value.Length);
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ServiceKey))
            {
                k.SetValue("FWUpdate", "auto");
                k.SetValue("PowerCycle", 0);
                k.SetValue("UserModeCount", 0);
                k.SetValue("IgnoreManufacturerAndSsid", 1);
                k.SetValue("SSIDForTest", "0C1A");
                k.SetValue("ImgLocation", images);
                k.SetValue("Testprofile_Deletion_Done", 2);
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State"))
                k.SetValue("ImageState", "IMAGE_STATE_COMPLETE");
            // ZalriNexNotifier (WPF) cannot run here: a process of its name (a copy of sleep) stands for it.
            File.Copy("/bin/sleep", Path.Combine(home, "ZalriNexNotifier"));
            notifier = Process.Start(new ProcessStartInfo(Path.Combine(home, "ZalriNexNotifier"), "600") { UseShellExecute = false });

            service = new ZalriNex();
            Call("OnStart", new object[] { new string[0] });
            Modem("present=1", "ready=INITIALIZED", "fcc_locked=0", "provider_id=310410", "fw_version=" + fw, "carrier=ATT",
                "manufacturer=Jalsanix Wireless Incorporated", "dm_port=Jalsanix Wireless DM Port", "provider_name=AT&T", "model=EM7690",
                "register=HOME", "radio_sw=ON", "radio_hw=ON", "cfun=1", "lpm_user=0", "usbcomp=00001010", "iot_disable_mode=0",
                "oempriinfo=2", "oemprireset=1", "mresetoempri=0", "jpfccautoreboot=0",
                "config=ATT_002.009_000", "pref_carrier=ATT", "sku=4131001", "oem_version=30013.900.000", "serial=SN0001", "imei=351234567890123",
                "bimage=FW 1 GOOD 1 0 0 0 " + fw + "_000|FW 2 EMPTY 0 0 0 0 -|Active FW image is in slot 1|PRI 3 GOOD 0 0 0 002.009_000 " + fw + "_ATT");
        }

        /// An older firmware is flashed through fastboot, the modem comes back and is
        /// checked; its lost serial number and IMEI are written back.
        [Fact]
        public void OlderFirmwareIsFlashedAndCheckedAfterTheReboot()
        {
            Start("00.00.04.03");
            WaitFor(() => ModemFile("modem.ini").Contains("mode=fastboot"), "the modem held in fastboot");
            Assert.True(Marker("start.txt"));
            // The flash loses serial number and IMEI while the modem is in fastboot.
            Modem(File.ReadAllLines(Path.Combine(home, "modem", "modem.ini")).Select(l => l.StartsWith("serial=") || l.StartsWith("imei=") ? l.Split('=')[0] + "=" : l).ToArray());

            WaitFor(() => ModemFile("at.log").Contains("at*mimei=\"351234567890123\""), "the check after flashing");
            string state = ModemFile("modem.ini");
            Assert.Contains("fw_version=00.00.05.10", state);
            Assert.Contains("config=ATT_002.010_000", state);
            Assert.Contains("FW 2 GOOD 2 0 0 0 00.00.05.10_000|FW 3 EMPTY 0 0 0 0 -|Active FW image is in slot 2", state);
            Assert.Contains("002.010_000 00.00.05.10_ATT|PRI 5 GOOD 0 0 0 002.010_000 00.00.05.10_GENERIC", state);
            Assert.Equal("EM7690", File.ReadAllText(Path.Combine(Markers, "downloading.txt")).Trim());
            Assert.True(Marker("end.txt") && Marker("rebooted.txt"));
            WaitFor(() => ModemFile("modem.ini").Contains("serial=SN0001"), "serial number written back");
            Assert.Contains("at*bboothold", ModemFile("at.log"));
            // With both lost, the restore runs the image switch again (at+cgmm first); it ends at None.
            WaitFor(() => { string log = ModemFile("at.log"); return log.Substring(log.IndexOf("at*mimei=")).Contains("at+cgmm") && (int)Field("switchState") == 0; },
                "the image switch after the restore");
        }

        /// With an OEM PRI to write and the USB composition already right, the module's reset after
        /// the OEM PRI is taken keeps the pass after flashing: the module comes back and is checked.
        [Fact]
        public void OemPriResetEndsWithTheCheckAfterFlashing()
        {
            Start("00.00.04.03", "30013.900.001");
            WaitFor(() => ModemFile("at.log").Contains("at*mgetoempriinfo=1"), "the OEM PRI to be taken");
            WaitFor(() => Marker("rebooted.txt"), "the module back after its reset");
            string log = ModemFile("at.log");
            Assert.Contains("at*breset", log.Substring(log.IndexOf("at*mgetoempriinfo=1")));
            Assert.Contains("oem_version=30013.900.001", ModemFile("modem.ini"));
            WaitFor(() => ((System.Timers.Timer)Field("pcinfoTimer")).Enabled, "the check after flashing");
        }

        /// A newer firmware in the modem asks first; "No" keeps it, "Yes" flashes, also with more
        /// prompts (DowngradeCount) left.
        [Theory]
        [InlineData("downgrade_disagree.txt", "fw_version=00.00.06.00", 1)]
        [InlineData("downgrade_agree.txt", "fw_version=00.00.05.10", 1)]
        [InlineData("downgrade_agree.txt", "fw_version=00.00.05.10", 2)]
        public void DowngradeWaitsForTheAnswer(string answer, string firmwareAfter, int prompts)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ServiceKey))
                k.SetValue("DowngradeCount", prompts);
            Start("00.00.06.00");
            WaitFor(() => Marker("start_downgrade.txt"), "the downgrade prompt");
            Assert.False(Marker("start.txt"));
            // The prompt is written before the service watches for the answer, as a user answers later.
            WaitFor(() => Field("fileSystemWatcher") != null, "the watch for the answer");
            Thread.Sleep(500);
            File.Create(Path.Combine(Markers, answer)).Close();

            WaitFor(() => !Marker(answer), "the answer to be taken");
            Assert.Equal(prompts - 1, Registry.LocalMachine.OpenSubKey(ServiceKey).GetValue("DowngradeCount"));
            WaitFor(() => (int)Field("switchState") == 0 && ModemFile("modem.ini").Contains(firmwareAfter), "the modem firmware");
            // The check after the flash ends by starting the PC info timer.
            if (answer == "downgrade_agree.txt")
                WaitFor(() => ((System.Timers.Timer)Field("pcinfoTimer")).Enabled, "the check after flashing");
            Assert.Equal(answer == "downgrade_agree.txt", ModemFile("at.log").Contains("at*bboothold"));
        }
    }
}
