using TelbeRia.Helper;

namespace TelbeRia.Models;

/// <summary>
/// The model found for a device, the interface key or device id it was read from, and whether it
/// was only pretended through a feature toggle.
/// </summary>
public class BrinovelDeviceData(BrinovelModel model, string? deviceInstancePath, bool isPretendBrinovelDevice)
{
    public BrinovelModel Model { get; } = model;
    public string? DeviceInstancePath { get; } = deviceInstancePath;
    public bool IsPretendBrinovelDevice { get; } = isPretendBrinovelDevice;
    public bool IsBrinovelDevice => Model is not BrinovelModel.NotBrinovel;
    public bool IsBrinovelCodec => BrinovelDeviceHelper.Codecs.Contains(Model);
    public bool IsBrinovelSmartAmp => BrinovelDeviceHelper.SmartAmps.Contains(Model);
}
