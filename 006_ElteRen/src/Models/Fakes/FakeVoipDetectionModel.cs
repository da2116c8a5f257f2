/*
 * Fake VoIP detection that creates a FakeVoipDeviceModel for each device and signals the base
 * model whenever the FakeVoipApps feature toggle changes.
 */
using ElteRen.Interfaces;
using ElraBex.Helper;
using ElraBex.Interfaces;
using TelbeRia.Helper;
using static ElraBex.Helper.FeatureToggles;

namespace ElteRen.Models.Fakes;

public class FakeVoipDetectionModel : VoipDetectionModelBase
{
    private readonly IDataStoreWatcher _voipAppsWatcher;

    public FakeVoipDetectionModel(DeviceManager<TelvevexDevice> deviceManager) : base(deviceManager)
    {
        _voipAppsWatcher = CreateWatcher(Feature.FakeVoipApps);
        _voipAppsWatcher.ValueChanged += OnVoipAppsValueChanged;
    }

    private void OnVoipAppsValueChanged(object? sender, EventArgs e)
    {
        // Forwards the watcher's sender and args unchanged to the base change handler.
        ModelOnVoipAppsChanged(sender, e);
    }

    protected override IProvideVoipDeviceDetection NewVoipDetectionDeviceModel(TelvevexDevice device)
    {
        return new FakeVoipDeviceModel(device);
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal runs first; the watcher is then detached and disposed whatever disposing
        // is.
        base.Dispose(disposing);
        _voipAppsWatcher.ValueChanged -= OnVoipAppsValueChanged;
        _voipAppsWatcher.Dispose();
    }
}
