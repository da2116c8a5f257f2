/*
 * Removes a fixed set of driver packages from the driver store, then uninstalls the devices that
 * match a fixed instance ID. For each entry of approvedList, it asks for packages whose original
 * INF file name equals the key and whose provider name contains the value. It deletes each match
 * with force set. If /isDup:0 was given and a deleted package reports that a reboot is needed,
 * returnCode becomes REBOOT_REQUIRED. The caller reads that through GetReturnCode after Run.
 */
using System;
using System.Collections.Generic;

namespace MitaRix.Util
{
    class TorritixCleanupCommand : CommandBase
    {
        public override string Name
        {
            get
            {
                return "Torritix Cleanup";
            }
        }

        public override string Description
        {
            get
            {
                return @" /torritix-cleanup

    Deletes the following drivers:";
            }
        }

        /// <summary>
        /// Maps an INF file name to a provider fragment. The key must equal the package's original
        /// file name, ignoring case. The value only needs to appear somewhere in the provider name,
        /// in any case, so a short fragment accepts many providers. The collection initializer
        /// calls Add for each pair, so a repeated key throws ArgumentException when this command is
        /// constructed. CommandFactory constructs it along with all the other commands, so the
        /// exception would come before any command runs.
        /// </summary>
        Dictionary<string, string> approvedList = new Dictionary<string, string>()
        {
            //Intel
            { "IntcStreaming_EnablePlatformSelfNoiseSilencer_external.inf", "intel" },
            { "IntcStreaming_EnablePlatformSelfNoiseSilencer_48kHz_external.inf", "intel" },
            { "IntcBtLE.inf", "intel" },
            { "IntcSdwBus_EnableMsftSdca1_0.inf", "intel" },
            { "IntelMvaExtension.inf", "intel" },
            { "IntcSBtLe.inf", "intel" },
            { "IntcSSdw.inf", "intel" },
            { "DetectionVerificationDrv.inf", "intel" },
            { "IntcSST.inf", "intel" },
            { "IntcDMic.inf", "intel" },
            { "IntcBTAu.inf", "intel" },
            { "IntcUSB.inf", "intel" },
            { "IntcSdwBus.inf", "intel" },
            { "IntcOED.inf", "intel" },
            { "IntcAudioBus.inf", "intel" },
            //Waves APOs
            { "WavesAPO15De.inf", "waves" },
            { "WavesAPO15De_SC.inf", "waves" },
            { "TorritixAudioExtWaves.inf", "waves" },
            //MitaRix
            { "clabpsvc.inf", "brinovel" },
            { "clabpsvc_x64.inf", "brinovel" },
            { "clabpsvcext.inf", "brinovel" },
            { "clabpsvcext_torritix_cy26.inf", "brinovel" },
            { "cl_hp_0CDB.inf", "brinovel" },
            { "cl_hs_0CDB.inf", "brinovel" },
            { "cl_spk_0CDB.inf", "brinovel" },
            { "cl_hp_0CDC.inf", "brinovel" },
            { "cl_hs_0CDC.inf", "brinovel" },
            { "cl_spk_0CDC.inf", "brinovel" },
            { "cl_hp_0CDD.inf", "brinovel" },
            { "cl_hs_0CDD.inf", "brinovel" },
            { "cl_spk_0CDD.inf", "brinovel" },
            { "cl_hp_0CE8.inf", "brinovel" },
            { "cl_hs_0CE8.inf", "brinovel" },
            { "cl_spk_0CE8.inf", "brinovel" },
            { "cl_hp_0CF3.inf", "brinovel" },
            { "cl_hs_0CF3.inf", "brinovel" },
            { "cl_spk_0CF3.inf", "brinovel" },
            { "cl_hp_0CF4.inf", "brinovel" },
            { "cl_hs_0CF4.inf", "brinovel" },
            { "cl_spk_0CF4.inf", "brinovel" },
            { "cl_hp_0CF5.inf", "brinovel" },
            { "cl_hs_0CF5.inf", "brinovel" },
            { "cl_spk_0CF5.inf", "brinovel" },
            { "cl_hp_0CF6.inf", "brinovel" },
            { "cl_hs_0CF6.inf", "brinovel" },
            { "cl_spk_0CF6.inf", "brinovel" },
            { "cl_hp_0CF7.inf", "brinovel" },
            { "cl_hs_0CF7.inf", "brinovel" },
            { "cl_spk_0CF7.inf", "brinovel" },
            { "cl_hp_0CF8.inf", "brinovel" },
            { "cl_hs_0CF8.inf", "brinovel" },
            { "cl_spk_0CF8.inf", "brinovel" },
            { "cl_hp_0CF9.inf", "brinovel" },
            { "cl_hs_0CF9.inf", "brinovel" },
            { "cl_spk_0CF9.inf", "brinovel" },
            { "cl_hp_0CFA.inf", "brinovel" },
            { "cl_hs_0CFA.inf", "brinovel" },
            { "cl_spk_0CFA.inf", "brinovel" },
            { "cl_hp_0E3C.inf", "brinovel" },
            { "cl_hs_0E3C.inf", "brinovel" },
            { "cl_spk_0E3C.inf", "brinovel" },
            { "cl_hp_0E3D.inf", "brinovel" },
            { "cl_hs_0E3D.inf", "brinovel" },
            { "cl_spk_0E3D.inf", "brinovel" },
            { "cl_hp_0E31.inf", "brinovel" },
            { "cl_hs_0E31.inf", "brinovel" },
            { "cl_spk_0E31.inf", "brinovel" },
            { "cl_hp_0E32.inf", "brinovel" },
            { "cl_hs_0E32.inf", "brinovel" },
            { "cl_spk_0E32.inf", "brinovel" },
            { "cl_hp_0E33.inf", "brinovel" },
            { "cl_hs_0E33.inf", "brinovel" },
            { "cl_spk_0E33.inf", "brinovel" },
            { "cl_hp_0E34.inf", "brinovel" },
            { "cl_hs_0E34.inf", "brinovel" },
            { "cl_spk_0E34.inf", "brinovel" },
            { "cl_hp_0E35.inf", "brinovel" },
            { "cl_hs_0E35.inf", "brinovel" },
            { "cl_spk_0E35.inf", "brinovel" },
            { "cl_hp_0E36.inf", "brinovel" },
            { "cl_hs_0E36.inf", "brinovel" },
            { "cl_spk_0E36.inf", "brinovel" },
            { "cl_hp_0E5B.inf", "brinovel" },
            { "cl_hs_0E5B.inf", "brinovel" },
            { "cl_spk_0E5B.inf", "brinovel" },
            { "cl_hp_0E5C.inf", "brinovel" },
            { "cl_hs_0E5C.inf", "brinovel" },
            { "cl_spk_0E5C.inf", "brinovel" },
            { "cl_hp_0E69.inf", "brinovel" },
            { "cl_hs_0E69.inf", "brinovel" },
            { "cl_spk_0E69.inf", "brinovel" },
            { "cl_hp_0E6A.inf", "brinovel" },
            { "cl_hs_0E6A.inf", "brinovel" },
            { "cl_spk_0E6A.inf", "brinovel" },
            { "cl_hp_0EAA.inf", "brinovel" },
            { "cl_hs_0EAA.inf", "brinovel" },
            { "cl_spk_0EAA.inf", "brinovel" },
            { "cl_hp_0EAB.inf", "brinovel" },
            { "cl_hs_0EAB.inf", "brinovel" },
            { "cl_spk_0EAB.inf", "brinovel" },
            { "cl_apo.inf", "brinovel" },
            { "cl_apo10.inf", "brinovel" },
            { "XuCsMeExt_Brinovel.inf", "brinovel" },
            { "CsGMMuteExt.inf", "brinovel" },
            { "CsGMMuteSrv.inf", "brinovel" },
            { "CLoggerExt.inf", "brinovel" },
            { "CLoggerSrv.inf", "brinovel" },
            { "XuCsMeExt_JackRetasking_AudioModule.inf", "brinovel" },
            { "XuCsMeExt_Intelligo.inf", "brinovel" },
            { "IntelStreamingExt_Brinovel.inf", "brinovel" },
            { "IntcOED_OemLibPath_Brinovel.inf", "brinovel" },
            { "IntcOED_OemLibPath_Brinovel_debug_key.inf", "brinovel" },
            { "XuCsMeExt_Waves.inf", "brinovel" },
            { "IntelStreamingExt_AEC.inf", "brinovel" },
            { "IntcOED_OemLibPath_AEC.inf", "brinovel" },
            { "IntcOED_OemLibPath_AEC_debug_key.inf", "brinovel" },
            { "IntelStreamingExt_Waves.inf", "brinovel" },
            { "IntcOED_OemLibPath_Waves.inf", "brinovel" },
            { "IntcOED_OemLibPath_Waves_debug_key.inf", "brinovel" },
            { "XuCsMe.inf", "brinovel" },
            { "XuCsMeExt_0D87.inf", "brinovel" },
            { "XuCsMeExt_0D88.inf", "brinovel" },
            { "XuCsMeExt_0D84.inf", "brinovel" },
            { "XuCsMeExt_0D85.inf", "brinovel" },
            { "XuCsMeExt_0D8A.inf", "brinovel" },
            { "XuCsMeExt_0DB3.inf", "brinovel" },
            { "XuCsMeExt_0DB4.inf", "brinovel" },
            { "XuCsMeExt_0DB9.inf", "brinovel" },
            { "XuCsMeExt_0DBA.inf", "brinovel" },
            { "XuCsMeExt_0DD6.inf", "brinovel" },
            { "XuCsMeExt_0E13.inf", "brinovel" },
            { "XuCsMeExt_0E14.inf", "brinovel" },
            { "XuCsMeExt_0E1A.inf", "brinovel" },
            { "XuCsMeExt_0E1B.inf", "brinovel" },
            { "XuCsMeExt_0E1C.inf", "brinovel" },
            { "XuCsMeExt_0E1D.inf", "brinovel" },
            { "XuCsMeExt_0E1E.inf", "brinovel" },
            { "XuCsMeExt_0E1F.inf", "brinovel" },
            { "XuCsMeExt_0E20.inf", "brinovel" },
            { "XuCsMeExt_0E33.inf", "brinovel" },
            { "XuCsMeExt_0E34.inf", "brinovel" },
            { "XuCsMeExt_0E35.inf", "brinovel" },
            { "XuCsMeExt_0E36.inf", "brinovel" },
            { "XuCsMeExt_0E38.inf", "brinovel" },
            { "XuCsMeExt_0E3C.inf", "brinovel" },
            { "XuCsMeExt_0E3D.inf", "brinovel" },
            { "XuCsMeExt_0E53.inf", "brinovel" },
            { "XuCsMeExt_0E54.inf", "brinovel" },
            { "XuCsMeExt_0E82.inf", "brinovel" },
            { "XuCsMeExt_0E83.inf", "brinovel" },
            { "XuCsMeExt_0E84.inf", "brinovel" },
            { "XuCsMeExt_0E85.inf", "brinovel" },
            { "XuCsMeExt_0E3E.inf", "brinovel" },
            { "XuCsMeExt_0E3F.inf", "brinovel" },
            { "XuCsMeExt_0E21.inf", "brinovel" },
            { "XuCsMeExt_0E22.inf", "brinovel" },
            { "XuCsMeExt_0E23.inf", "brinovel" },
            { "XuCsMeExt_0E24.inf", "brinovel" },
            { "XuCsMeExt_0E25.inf", "brinovel" },
            { "XuCsMeExt_0E26.inf", "brinovel" },
            { "XuCsMeExt_0E27.inf", "brinovel" },
            { "XuCsMeExt_0E28.inf", "brinovel" },
            { "XuCsMeExt_0E2B.inf", "brinovel" },
            { "XuCsMeExt_0E2C.inf", "brinovel" },
            { "XuCsMeExt_0E31.inf", "brinovel" },
            { "XuCsMeExt_0E32.inf", "brinovel" },
            { "XuCsMeExt_0E5C.inf", "brinovel" },
            { "XuCsMeExt_0E5B.inf", "brinovel" },
            { "XuCsMeExt_0E69.inf", "brinovel" },
            { "XuCsMeExt_0E6A.inf", "brinovel" },
            { "XuCsMeExt_0E5F.inf", "brinovel" },
            { "XuCsMeExt_0E60.inf", "brinovel" },
            { "XuCsMeExt_0E65.inf", "brinovel" },
            { "XuCsMeExt_0E66.inf", "brinovel" },
            { "XuCsMeExt_0EAA.inf", "brinovel" },
            { "XuCsMeExt_0EAB.inf", "brinovel" },
            //Microsoft
            { "SdcaAggregator.inf", "microsoft" },
            { "SdcaClass.inf", "microsoft" },
            { "SdcaMfd.inf", "microsoft" },
            { "SdcaHid.inf", "microsoft" },
            { "AcpiAudioCompositor.inf", "microsoft" },
            //IntelliGo
            { "Hdx_BrinovelExt_Torritix_iGo.inf", "intelliGo" },
            { "IgoApo.inf", "intelliGo" },
            { "Intc_DmicExt_Torritix_iGo.inf", "intelliGo" },
            { "Hdx_BrinovelExt_Torritix_iGo_cust.inf", "intelliGo" },
            { "Hdx_BrinovelExt_Torritix_iGo_Gc_cust.inf", "intelliGo" },
            { "Hdx_RtkExt_Torritix_iGo_cust.inf", "intelliGo" },
            { "Hdx_RtkExt_Torritix_iGo_Gc_cust.inf", "intelliGo" },
            { "Intc_DmicExt_Torritix_iGo_cust.inf", "intelliGo" },
            { "Intc_DmicExt_Torritix_iGo_Gc_cust.inf", "intelliGo" },
            { "IgoAudioService.inf", "intelliGo" },
        };

        internal TorritixCleanupCommand(string[] args) : base(args)
        {
        }

        private int XCopy(string source, string destination, string args = null)
        {
            if (args == null)
            {
                args = "/y /s";
            }
            System.Diagnostics.ProcessStartInfo procInfo = new System.Diagnostics.ProcessStartInfo();
            procInfo.UseShellExecute = true;
            procInfo.FileName = "xcopy";
            procInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            procInfo.Arguments = "\"" + source + "\" \"" + destination + "\" " + args;
            Console.WriteLine("xcopy " + procInfo.Arguments);

            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(procInfo))
            {
                process.WaitForExit();

                // Return the results.
                return process.ExitCode;
            }
        }

        public override bool RunInternal()
        {
            Program.Log.Information("");
            // Can only go from false to true, so one qualifying package is enough to report a
            // reboot.
            bool rebootRequired = false;
            // Deletions follow the dictionary's enumeration order, and Dictionary does not promise
            // that this matches the order of the initializer.
            foreach (var keyValuePair in approvedList)
            {
                // The value in parentheses is the provider fragment that the match uses.
                Program.Log.Information("\r\nApproved driver: " + keyValuePair.Key + " (" + keyValuePair.Value + ")");
                // Each entry makes its own query of the whole driver store through
                // GetFilteredDrivers, so the store is read once per entry. Passing null for
                // version, class name and class GUID turns those filters off. Several packages can
                // match one entry when the store holds more than one package with that INF name.
                List<DriverPackage> drivers = GetFilteredDrivers(keyValuePair.Key, keyValuePair.Value, null, null, null);
                Program.Log.Information($"Drivers found: {drivers.Count}");
                // An entry with no match is skipped, apart from the count of zero logged above.
                foreach (DriverPackage driver in drivers)
                {
                    Program.Log.Information("DeleteDriver: " + keyValuePair.Key + ", " + keyValuePair.Value);
                    // Passes true where DeleteDriverCommand passes its /force switch. Nothing from
                    // the call is checked, and the loop goes on to the next package.
                    driver.DeleteDriver(true);
                    // The /isDup: value is read from the arguments again for each package, but it
                    // does not change between packages. The prefix is matched ignoring case, so
                    // /ISDUP:0 also gives 0; without the option the value is null.
                    string isdup = GetParameterValue("/isDup:");
                    Program.Log.Information("/isDup: " + isdup);
                    // Only the exact text 0 lets a reboot be recorded. With /isDup:1 or no option,
                    // rebootRequired stays false even when packages ask for a reboot.
                    // RequiresReboot is read after DeleteDriver has run for that package.
                    if (isdup == "0" && driver.RequiresReboot)
                    {
                        rebootRequired = true;
                    }
                }
            }
            Program.Log.Information("Delete Device");
            // Runs after all deletions, whatever their outcome. Uninstall looks across all setup
            // classes for devices whose ID matches this string and removes each one. Its returned
            // error code is not checked, and any reboot that a device removal reports is not added
            // to rebootRequired.
            DevicePackage device = new DevicePackage("INTELAUDIO");
            device.Uninstall();

            // True only if some deleted package asked for a reboot while /isDup:0 was given.
            if (rebootRequired)
            {
                returnCode = (int)ReturnCode.REBOOT_REQUIRED;
            }
            // The return is true in every case, so a failed deletion or device removal does not
            // make the router report failure. A needed reboot reaches the caller only through
            // GetReturnCode.
            return true;
        }

        public override List<string> GetSupportedCommands()
        {
            return new List<string> { "/torritix-cleanup", "/dc" };
        }
    }
}
