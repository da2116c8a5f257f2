/*
 * Real per-device voip detection backed by the device's audio sessions.
 */
using ElteRen.Helper;
using TelbeRia.Interfaces;
using TelbeRia.Models;
using System.Collections.Generic;
using System.Linq;

namespace ElteRen.Models;

public sealed class VoipDetectionDeviceModel : VoipDetectionDeviceModelBase
{
    public override bool IsFake => false;
    private DeviceAudioSessions DeviceAudioSessions { get; }

    /// <summary>
    /// Worked out again on each access: the executables with sessions on this device, filtered to
    /// those VoipAppsHelper counts as voip.
    /// </summary>
    public override IEnumerable<string> VoipExes => DeviceAudioSessions.GetExeToPidMap().Keys.Where(VoipAppsHelper.IsVoipExe);

    public VoipDetectionDeviceModel(IDevice device) : base(device)
    {
        DeviceAudioSessions = device.DeviceAudioSessions;
    }

    protected override bool DidSessionStatesChange()
    {
        return DeviceAudioSessions.CheckSessionStatesChanged();
    }

    /// <summary>
    /// Passes straight through to the device's session tracker.
    /// </summary>
    public override void Invalidate() => DeviceAudioSessions.Invalidate();

}
