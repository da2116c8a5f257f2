using TelbeRia.Events;

namespace ElteRen.Models;

public abstract partial class VoipDetectionModelBase
{
    private void OnDeviceChanged(object? sender, DeviceEventArgs<TelvevexDevice> e)
    {
        // Every type other than Add, which here can only be Remove, goes to OnDeviceRemoved.
        if (e.EventType == DeviceEventArgs<TelvevexDevice>.Type.Add)
        {
            OnDeviceAdded(e.Device);
        }
        else
        {
            OnDeviceRemoved(e.Device);
        }
    }
}
