/*
 * Adds to the DeviceBase device wrapper a single flag that DeviceApos evaluates for this instance.
 */
using ElraBex.Helper;
using TelbeRia.Helper;
using TelbeRia.Interfaces;

namespace TelbeRia.Models;

public class ApoDevice : DeviceBase
{
    #region Controls

    /// <summary>
    /// Expression-bodied, so the check reruns on every read rather than being cached.
    /// </summary>
    public bool IsBrinovelApoEnabled => DeviceApos.IsBrinovelApoEnabled(this);

    #endregion

    public ApoDevice(ICLMMDevice device, AudioDeviceNotificationClient notificationClient, ICLMMDeviceEnumerator enumerator,
        SingleThreadExecutor? executor = null) : base(device, notificationClient, enumerator, executor)
    {
    }
}
