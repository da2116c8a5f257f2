// Stand-in for Vanara.PInvoke.PowrProf (powrprof.dll suspend/resume notifications), which NuGet does
// not serve here. Writing "suspend" or "resume" to $STANDIN_HOME/power/state raises the callback with
// PBT_APMSUSPEND (4) or PBT_APMRESUMEAUTOMATIC (18).
using System.Runtime.InteropServices;
using Vanara.StandIn;

namespace Vanara.PInvoke;

public static class PowrProf
{
    public delegate Win32Error DeviceNotifyCallbackRoutine(IntPtr Context, uint Type, IntPtr Setting);

    [Flags]
    public enum RegisterSuspendResumeNotificationFlags : uint
    {
        DEVICE_NOTIFY_WINDOW_HANDLE = 0,
        DEVICE_NOTIFY_SERVICE_HANDLE = 1,
        DEVICE_NOTIFY_CALLBACK = 2
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
    {
        public DeviceNotifyCallbackRoutine Callback;
        public IntPtr Context;
    }

    public static Win32Error PowerRegisterSuspendResumeNotification(RegisterSuspendResumeNotificationFlags Flags,
        in DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS Recipient, out SafeHPOWERNOTIFY RegistrationHandle)
    {
        if (Flags != RegisterSuspendResumeNotificationFlags.DEVICE_NOTIFY_CALLBACK || Recipient.Callback is null)
        {
            RegistrationHandle = new SafeHPOWERNOTIFY(null);
            return Win32Error.ERROR_INVALID_PARAMETER;
        }

        var callback = Recipient.Callback;
        var context = Recipient.Context;
        var timer = StandInPoll.Watch(StandInPoll.PathOf("power", "state"), () => 200, state =>
        {
            switch (state?.ToLowerInvariant())
            {
                case "suspend": callback(context, 4, IntPtr.Zero); break;
                case "resume": callback(context, 18, IntPtr.Zero); break;
            }
        });
        RegistrationHandle = new SafeHPOWERNOTIFY(timer);
        return Win32Error.ERROR_SUCCESS;
    }

    /// <summary>Ends the registration: no more callbacks from power/state.</summary>
    public static bool PowerUnregisterSuspendResumeNotification(SafeHPOWERNOTIFY RegistrationHandle)
    {
        RegistrationHandle.Watch?.Dispose();
        return !RegistrationHandle.IsInvalid;
    }

    /// <summary>Releasing the handle ends the registration too.</summary>
    public sealed class SafeHPOWERNOTIFY : SafeHandle
    {
        internal readonly Timer? Watch;

        internal SafeHPOWERNOTIFY(Timer? watch) : base(IntPtr.Zero, true)
        {
            Watch = watch;
            // The handle is the fixed value 1 rather than a system handle; disposing the timer is
            // all that ends the registration.
            if (watch is not null) SetHandle(new IntPtr(1));
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle() => PowerUnregisterSuspendResumeNotification(this);
    }
}
