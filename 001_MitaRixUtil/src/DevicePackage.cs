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
        /// thread's last Win32 error, which after a normal run is usually the one left by the
        /// enumeration ending.
        /// </summary>
        internal uint Uninstall()
        {
            bool rebootRequired = false;
            IntPtr info = IntPtr.Zero;
            UInt32 i = 0;

            Program.Log.Information("Device Uninstall with ID " + InstanceId);
            info = NativeMethods.SetupDiGetClassDevs(IntPtr.Zero, InstanceId, IntPtr.Zero, NativeMethods.DIGCF_ALLCLASSES);
            // The handle is compared as a 64-bit value with 0xffffffff. On 64-bit,
            // INVALID_HANDLE_VALUE is -1, which never equals that value.
            if ((long)(IntPtr)info != INVALID_HANDLE_VALUE)
            {
                NativeMethods.SP_DEVINFO_DATA data = new NativeMethods.SP_DEVINFO_DATA();
                // A hard-coded 32 is the SP_DEVINFO_DATA size on 64-bit and differs on 32-bit.
                // SetupAPI rejects a wrong cbSize.
                data.cbSize = 32;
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
            }
            else
            {
                Program.Log.Information("Device " + InstanceId + " Not found ...");
            }
            return (uint)Marshal.GetLastWin32Error();
        }
    }
}
