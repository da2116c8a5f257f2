using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MitaRix.Util
{
    class DevicePackage
    {
        public const uint INVALID_HANDLE_VALUE = 0xffffffff;
        internal string InstanceId { get; private set; }
        internal DevicePackage(string instanceId)
        {
            this.InstanceId = instanceId;
        }
        /// <summary>
        /// Uninstalls every device that matches InstanceId across all classes. It returns the
        /// thread's last Win32 error, the one left by the last call it made.
        /// </summary>
        internal uint Uninstall()
        {
            bool rebootRequired = false;
            IntPtr info = IntPtr.Zero;
            UInt32 i = 0;

            Program.Log.Information("Device Uninstall with ID " + InstanceId);
            info = NativeMethods.SetupDiGetClassDevs(IntPtr.Zero, InstanceId, IntPtr.Zero, NativeMethods.DIGCF_ALLCLASSES);
            // INVALID_HANDLE_VALUE is the pointer-sized -1 on both 32-bit and 64-bit.
            if (info != new IntPtr(-1))
            {
                NativeMethods.SP_DEVINFO_DATA data = new NativeMethods.SP_DEVINFO_DATA();
                // SetupAPI rejects a cbSize other than the structure's size on this platform.
                data.cbSize = (uint)Marshal.SizeOf(data);
                while (NativeMethods.SetupDiEnumDeviceInfo(info, i, ref data))
                {
                    Program.Log.Information($"device index {i}");
                    // A failure is logged and enumeration goes on. rebootRequired holds only the
                    // last device's answer and is never returned.
                    if (!NativeMethods.DiUninstallDevice(IntPtr.Zero, info, ref data, 0, out rebootRequired))
                    {
                        Program.Log.Error($"Failed to uninstall device {i}");
                    }
                    i++;
                }
                NativeMethods.SetupDiDestroyDeviceInfoList(info);
            }
            else
            {
                Program.Log.Information("Device " + InstanceId + " Not found ...");
            }
            return (uint)Marshal.GetLastWin32Error();
        }
    }
}
