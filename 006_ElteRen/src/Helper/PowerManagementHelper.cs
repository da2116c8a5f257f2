/*
 * Subscribes to system suspend and resume notifications on construction, maps each broadcast code
 * to a PowerEvent and forwards it to the caller's action until Dispose unregisters.
 */
using System.Runtime.InteropServices;
using ElraBex.Helper;
using Vanara.PInvoke;
using static Vanara.PInvoke.PowrProf;
namespace ElteRen.Helper;

public sealed class PowerManagementHelper : IDisposable
{
	public enum PowerEvent
	{
		Suspend,
		Resume,
		Unknown
	}
	private readonly DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS _subscribeParameters;
	private readonly SafeHPOWERNOTIFY _powerHandle;
	private readonly Action<PowerEvent> _onPowerEventAction;

	public PowerManagementHelper(Action<PowerEvent> onPowerEventAction)
	{
		_onPowerEventAction = onPowerEventAction;
		// The callback is set in the struct before registration and stays referenced through this
		// object's field.
		_subscribeParameters.Callback = OnPowerEvent;
		PowerRegisterSuspendResumeNotification(RegisterSuspendResumeNotificationFlags.DEVICE_NOTIFY_CALLBACK, in _subscribeParameters, out _powerHandle);
	}
	
	private Vanara.PInvoke.Win32Error OnPowerEvent(IntPtr context, uint powerEventType, IntPtr setting)
	{
		// Always reports success, and codes other than suspend and the two resume codes are passed
		// on as Unknown.
		_onPowerEventAction(ToPowerEvent(powerEventType));
		return Vanara.PInvoke.Win32Error.ERROR_SUCCESS;
	}

	public static PowerEvent ToPowerEvent(uint powerEventType)
	{
		return powerEventType switch
		{
			4 => PowerEvent.Suspend, // PBT_APMSUSPEND
			7 or 18 => PowerEvent.Resume, // PBT_APMRESUMESUSPEND, PBT_APMRESUMEAUTOMATIC
			_ => PowerEvent.Unknown
		};
	}

	public void Dispose()
	{
		PowerUnregisterSuspendResumeNotification(_powerHandle);
		_powerHandle.Dispose();
	}
}
