/*
 * Real voip detection: supplies VoipDetectionDeviceModel as the per-device model for each Telvevex
 * device.
 */
using ElteRen.Interfaces;
using TelbeRia.Helper;

namespace ElteRen.Models;

public sealed class VoipDetectionModel : VoipDetectionModelBase
{
    public VoipDetectionModel(DeviceManager<TelvevexDevice> deviceManager) : base(deviceManager)
    {
    }

    protected override IProvideVoipDeviceDetection NewVoipDetectionDeviceModel(TelvevexDevice device)
    {
        return new VoipDetectionDeviceModel(device);
    }
}
