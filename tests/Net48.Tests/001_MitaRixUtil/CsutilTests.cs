using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MitaRix.Util;
using Xunit;

namespace Net48.Tests.MitaRixUtil
{
    /// <summary>
    /// csutil (001) run as its users run it: `mono csutil.exe ...` over a driver store, device list,
    /// %SYSTEMROOT% and %TEMP% of its own in a temp STANDIN_HOME.
    /// </summary>
    [Collection("StandIn")]
    public class CsutilTests : IDisposable
    {
        const string IntelDevice = @"INTELAUDIO\FUNC_01&VEN_8086&DEV_AE50&SUBSYS_10EC1234\4&2C1F3B&0&0002";
        const string BrinovelDevice = @"INTELAUDIO\FUNC_01&VEN_1013&DEV_8409&SUBSYS_10EC1234\4&2C1F3B&0&0001";
        const string OtherDevice = @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0287\4&1&0&0001";

        /// <summary>
        /// Each test gets a fresh directory, so drivers, devices and logs never carry over between
        /// tests.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "csutil-" + Guid.NewGuid().ToString("N"));
        readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        string Store => Path.Combine(home, "driverstore");
        string Data => Path.Combine(bin, "001_MitaRixUtil", "data");

        public CsutilTests()
        {
            Directory.CreateDirectory(Path.Combine(home, "windows", "INF"));
            Directory.CreateDirectory(Path.Combine(home, "temp"));
            Directory.CreateDirectory(Store);
            // One line per device. Installing a driver appends a tab and its oem name to the
            // device's line.
            File.WriteAllLines(Path.Combine(Store, "devices.txt"), new[] { BrinovelDevice, IntelDevice, OtherDevice });
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        int Csutil(out string output, params string[] args)
        {
            // Each argument is wrapped in quotes and no shell runs, so a wildcard such as "*.inf"
            // reaches csutil unexpanded and csutil must expand it itself. Quotes inside an
            // argument are not escaped.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "csutil.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = home
            };
            // csutil finds its store, Windows folder and temp folder only through these variables,
            // which keeps runs inside the temp home.
            start.EnvironmentVariables["STANDIN_HOME"] = home;
            start.EnvironmentVariables["SYSTEMROOT"] = Path.Combine(home, "windows");
            start.EnvironmentVariables["TEMP"] = Path.Combine(home, "temp");
            // Lets Mono resolve Windows-style paths, with backslashes and any letter case, against
            // the temp tree.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // Stdout is read to the end before waiting, so a full pipe cannot leave the child
                // blocked while this side waits for it to exit.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        string[] Staged()
        {
            // Ordinal order puts uppercase before lowercase, so "IntcSST.inf" sorts ahead of
            // "brinovel-hda.inf".
            return Directory.GetFiles(Path.Combine(Store, "FileRepository"), "*.inf", SearchOption.AllDirectories)
                .Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void AddDriver_StagesEveryInfOfTheWildcard()
        {
            Assert.Equal(0, Csutil(out string output, "/a", Path.Combine(Data, "*.inf")));

            Assert.Contains("Going to process 2 files", output);
            Assert.Equal(new[] { "IntcSST.inf", "brinovel-hda.inf" }, Staged());
            // Each staged driver also gets one oemN.inf in the store root.
            Assert.Equal(2, Directory.GetFiles(Store, "oem*.inf").Length);
        }

        [Fact]
        public void AddDriver_Install_PutsTheDriverOnItsDeviceAndForceReinstallsIt()
        {
            Csutil(out string output, "/add-driver", Path.Combine(Data, "brinovel-hda.inf"), "/install");
            // The first staged driver gets the name oem0.inf.
            Assert.Contains(BrinovelDevice + "\toem0.inf", File.ReadAllLines(Path.Combine(Store, "devices.txt")));

            // The same driver again is not better: non-fatal 259 without /force, OK with it.
            Csutil(out output, "/a", Path.Combine(Data, "brinovel-hda.inf"), "/install");
            Assert.Contains("(NON-FATAL): 259", output);
            Csutil(out output, "/a", Path.Combine(Data, "brinovel-hda.inf"), "/install", "/force");
            Assert.Contains("OK (0", output);
        }

        [Fact]
        public void DeleteDriver_Quiet_DeletesOnlyTheFilteredDriver()
        {
            Csutil(out string output, "/a", Path.Combine(Data, "*.inf"));

            Assert.Equal(0, Csutil(out output, "/d", "/quiet", "/provider:brinovel"));

            Assert.Contains("Going to delete 1 drivers", output);
            Assert.Equal(new[] { "IntcSST.inf" }, Staged());
        }

        [Fact]
        public void Search_HelpExample_ListsTheDriversOfTheProvider()
        {
            Csutil(out string output, "/a", Path.Combine(Data, "*.inf"));

            Csutil(out string usage);

            // The help's own example, whose switch the parser takes (not "/p:", which filters nothing).
            Assert.Contains("/s /provider:intel", usage);
            Assert.Equal(0, Csutil(out output, "/s", "/provider:intel"));

            Assert.Contains("IntcSST.inf (oem", output);
            Assert.Contains("10.29.0.9677, Intel(R) Corporation, Extension ({e2f84ce7-8efa-411c-aa69-97454ca4cb57})", output);
            Assert.DoesNotContain("brinovel-hda.inf", output);
            Assert.Contains("Total drivers found: 1", output);
        }

        [Fact]
        public void ZipLogs_ZipsSetupApiAndInstallLogs()
        {
            File.WriteAllText(Path.Combine(home, "windows", "INF", "setupapi.dev.log"), "dev");
            File.WriteAllText(Path.Combine(home, "windows", "INF", "setupapi.setup.log"), "setup");
            File.WriteAllText(Path.Combine(home, "temp", "Brinovel_High_Definition_Audio_Driver_1.log"), "install");
            Csutil(out string output, "/s");

            Assert.Equal(0, Csutil(out output, "/zl"));

            // The zip lands in the home directory, which is both the working directory and
            // STANDIN_HOME.
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(home, "csinst-logs.zip")))
            {
                string[] names = zip.Entries.Select(e => e.Name).ToArray();
                Assert.Contains("setupapi.dev.log", names);
                Assert.Contains("setupapi.setup.log", names);
                Assert.Contains("Brinovel_High_Definition_Audio_Driver_1.log", names);
                Assert.Contains(names, n => n.EndsWith("-csutil.log"));
            }
        }

        [Fact]
        public void TorritixCleanup_DeletesListedDriversAndIntelAudioDevices_AsksForReboot()
        {
            Csutil(out string output, "/a", Path.Combine(Data, "*.inf"), "/install");

            int ret = Csutil(out output, "/dc", "/isDup:0");

            // A process exit code keeps its low 8 bits here: 3010 comes out as 194.
            Assert.Equal((int)ReturnCode.REBOOT_REQUIRED & 0xFF, ret);
            Assert.Equal(new[] { "brinovel-hda.inf" }, Staged());
            // Both INTELAUDIO entries go, the Brinovel one included; only the HDAUDIO device is
            // kept.
            Assert.Equal(new[] { OtherDevice }, File.ReadAllLines(Path.Combine(Store, "devices.txt")));
        }

        [Fact]
        public void NoOrUnknownCommand_PrintsUsageOfEveryCommand()
        {
            foreach (string[] args in new[] { new string[0], new[] { "/bogus" } })
            {
                // Usage exits with 0 even for an unknown command.
                Assert.Equal(0, Csutil(out string output, args));
                foreach (string name in new[] { "Add Driver", "Delete Driver", "Zip Logs", "Search", "Torritix Cleanup" })
                {
                    Assert.Contains(name + ":", output);
                }
            }
        }
    }
}
