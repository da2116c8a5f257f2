using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MitaRix.Util
{
    /// <summary>
    /// setupapi.dll and newdev.dll declarations used to stage, install and remove driver packages
    /// and to uninstall devices.
    /// </summary>
    static class NativeMethods
    {
        // DiInstallDriver flags
        internal const uint DIIRFLAG_FORCE_INF = 0x00000002;

        // DiUninstallDriver flags
        internal const uint DIURFLAG_NO_REMOVE_INF = 0x00000001;

        // SetupDiGetClassDevs flags
        internal const uint DIGCF_ALLCLASSES = 0x00000004;

        internal enum OemSourceMediaType : uint
        {
            SPOST_PATH = 1
        }

        [Flags]
        internal enum OemCopyStyle : uint
        {
            NONE = 0x0000000
        }

        [Flags]
        internal enum SetupUOInfFlags : uint
        {
            // Remove the INF even when devices still use it.
            SUOI_FORCEDELETE = 0x0001
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("newdev.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DiInstallDriver(IntPtr hwndParent, string FullInfPath, uint Flags,
            [MarshalAs(UnmanagedType.Bool)] out bool NeedReboot);

        [DllImport("newdev.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DiUninstallDriver(IntPtr hwndParent, string InfPath, uint Flags,
            [MarshalAs(UnmanagedType.Bool)] out bool NeedReboot);

        [DllImport("newdev.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DiUninstallDevice(IntPtr hwndParent, IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData, uint Flags, [MarshalAs(UnmanagedType.Bool)] out bool NeedReboot);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetupCopyOEMInf(string SourceInfFileName, string OEMSourceMediaLocation,
            OemSourceMediaType OEMSourceMediaType, OemCopyStyle CopyStyle, StringBuilder DestinationInfFileName,
            uint DestinationInfFileNameSize, ref uint RequiredSize, IntPtr DestinationInfFileNameComponent);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetupUninstallOEMInf(string InfFileName, SetupUOInfFlags Flags, IntPtr Reserved);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
    }
}
