/*
 * Wraps one driver INF and takes it through the Windows setup APIs. AddDriver either installs it
 * with DiInstallDriver or only stages it with SetupCopyOEMInf, and DeleteDriver uninstalls it and
 * then removes its staged copy. PublishedName links the two steps: staging fills it in, and if it
 * is still empty at delete time it is looked up by file name in the DISM driver list that
 * DriverHelper caches. Both methods return a Win32 error code on failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MitaRix.Util
{
    class DriverPackage
    {
        // Maximum length of a path string that specifies a device, registry key, or file.
        const int MAX_PATH = 260;

        internal string OriginalFilename { private set; get; }

        internal string ProviderName { private set; get; }

        internal string PublishedName { private set; get; }

        internal string Version { private set; get; }

        internal string ClassGuid { private set; get; }

        internal string ClassName { private set; get; }

        internal bool RequiresReboot { private set; get; }

        /// <summary>
        /// Used for packages found on disk, where only the INF path is known until AddDriver or
        /// DeleteDriver fills in more.
        /// </summary>
        internal DriverPackage(string infPath)
        {
            OriginalFilename = infPath;
        }

        /// <summary>
        /// Used for packages reported by DISM, where the published name is already known.
        /// </summary>
        internal DriverPackage(string originalFilename, string providerName, string publishedName,
            string version, string classGuid, string className)
        {
            OriginalFilename = originalFilename;
            ProviderName = providerName;
            PublishedName = publishedName;
            Version = version;
            ClassGuid = classGuid;
            ClassName = className;
        }

        internal uint AddDriver(bool install, bool shouldForce)
        {
            bool rebootNeeded = false;
            bool done;
            // Force only reaches DiInstallDriver; the staging branch ignores it.
            uint flags = shouldForce ? NativeMethods.DIIRFLAG_FORCE_INF : 0;

            if (install)
            {
                Program.Log.Information($"Using DiInstallDriver (install: {install}, force: {shouldForce})");
                done = NativeMethods.DiInstallDriver(IntPtr.Zero, OriginalFilename, flags, out rebootNeeded);
                RequiresReboot = rebootNeeded;
                Program.Log.Information($"Requires reboot: {RequiresReboot}");
            }
            else
            {
                // Receives the name the INF was given when staged; its capacity is passed in as
                // the buffer size.
                StringBuilder destFilename = new StringBuilder(MAX_PATH);
                UInt32 requiredSize = 0; //not needed
                
                Program.Log.Information($"Using SetupCopyOEMInf");
                done = NativeMethods.SetupCopyOEMInf(OriginalFilename, null, NativeMethods.OemSourceMediaType.SPOST_PATH,
                    NativeMethods.OemCopyStyle.NONE, destFilename, (uint)destFilename.Capacity, ref requiredSize,
                    IntPtr.Zero);

                // Kept so DeleteDriver can remove this staged INF without a DISM lookup.
                PublishedName = destFilename.ToString();
            }

            // OK when the call succeeded, else the Win32 error it left.
            return done ? (uint)ReturnCode.OK : (uint)Marshal.GetLastWin32Error();
        }

        internal uint DeleteDriver(bool force)
        {
            bool rebootNeeded = false;

            Program.Log.Information("Calling DiUninstallDriver...");
            // The INF is left in place here; it is removed by the SetupUninstallOEMInf call below.
            if (!NativeMethods.DiUninstallDriver(IntPtr.Zero, OriginalFilename, NativeMethods.DIURFLAG_NO_REMOVE_INF,
                out rebootNeeded))
            {
                var errorCode = (uint)Marshal.GetLastWin32Error();

                // Non-fatal codes are dropped silently and fatal ones are only logged, so either
                // way the method goes on to remove the INF.
                if (DriverHelper.IsFatalError(errorCode))
                {
                    Program.Log.Error($"(FATAL): {errorCode} - {DriverHelper.GetFriendlyErrorMessage(errorCode)}");
                }
            }
            else
            {
                RequiresReboot = rebootNeeded;
                Program.Log.Information($"Requires reboot: {RequiresReboot}");
            }

            if (String.IsNullOrEmpty(PublishedName))
            {
                // Reached for packages built from a bare INF path that were not staged by
                // AddDriver on this object.
                PublishedName = GetOemXXFilename();

                // Just in case
                if (PublishedName == null)
                {
                    Program.Log.Information("oemxx.inf file not found");
                    return (uint)Marshal.GetLastWin32Error();
                }
            }

            Program.Log.Information("Calling SetupUninstallOEMInf (" + PublishedName + ")...");
            // SUOI_FORCEDELETE is passed only when force is set; otherwise no flags are passed.
            if (!NativeMethods
                .SetupUninstallOEMInf(PublishedName, force ? NativeMethods.SetupUOInfFlags.SUOI_FORCEDELETE : 0, IntPtr.Zero))
            {
                Program.Log.Error("SetupUninstallOEMInf failed!");
                return (uint)Marshal.GetLastWin32Error();
            }

            return 0;
        }

        private string GetOemXXFilename()
        {
            // The DISM list is built on first use and shared by all later lookups.
            var drivers = DriverHelper.GetDriversUsingDism();

            foreach (var dp in drivers)
            {
                // Compares file names only, ignoring case and directory, so C:\drv\foo.inf matches
                // a DISM entry whose original name ends in FOO.INF. The first match wins.
                if (string.Equals(System.IO.Path.GetFileName(dp.OriginalFilename), System.IO.Path.GetFileName(OriginalFilename), StringComparison.OrdinalIgnoreCase))
                {
                    return dp.PublishedName;
                }
            }

            return null;
        }
    }
}
