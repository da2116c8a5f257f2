using NAudio.CoreAudioApi;
using TelbeRia.Events;

namespace ElteRen.Models.ConditionPublishers;

public sealed partial class ConditionPublisher
{
    /// <summary>
    /// An added Brinovel playback device gets its blocker watcher and the current conditions (the
    /// cache is cleared so they are not skipped as unchanged); a removed one loses its watcher.
    /// </summary>
    private void DeviceChanged(object? sender, DeviceEventArgs<TelvevexDevice> e)
    {
        var device = e.Device;
        if (e.EventType == DeviceEventArgs<TelvevexDevice>.Type.Remove)
        {
            UnregisterRegistryWatcher(device);
            return;
        }

        if (device.BrinovelDeviceData.IsBrinovelDevice && device.Flow == DataFlow.Render)
        {
            RegisterRegistryWatcher(device);
            _lastConditions = null;
            QueuePublishConditionChanges(true);
        }
    }
}
