/*
 * Per-device fake VoIP model that reports executables listed in the FakeVoipApps feature toggle,
 * only for pretend devices and capture endpoints. The toggle is read again each time VoipExes is
 * enumerated, so edits show up without rebuilding the model.
 */
using ElteRen.Helper;
using ElraBex.Helper;
using NAudio.CoreAudioApi;
using static ElraBex.Helper.FeatureToggles;

namespace ElteRen.Models.Fakes;

public class FakeVoipDeviceModel : VoipDetectionDeviceModelBase
{
    private bool ShouldAddFakeVoipApps { get; }

    public FakeVoipDeviceModel(TelvevexDevice device) : base(device)
    {
        // Decided once at construction; a device that is neither pretend nor capture always
        // reports no apps.
        ShouldAddFakeVoipApps = device.BrinovelDeviceData.IsPretendBrinovelDevice || device.Flow == DataFlow.Capture;
    }

    public override IEnumerable<string> VoipExes => ShouldAddFakeVoipApps 
        ? GetVoipAppsFromFeatureToggle() 
        : new List<string>();
    
    public override bool IsFake => true;

    private static List<string> GetVoipAppsFromFeatureToggle()
    {
        // A missing toggle value gives an empty list.
        string? value = GetValue(Feature.FakeVoipApps, true);
        if (value == null)
        {
            return [];
        }

        // Example: " x.exe , y " splits and trims to "x.exe" and "y".
        IEnumerable<string> apps = value.Split(",").Select(s => s.Trim());

        var returnValue = new List<string>();
        foreach (var app in apps)
        {
            // Known executables are kept as given, known app names are mapped to their executable,
            // and anything else, or a name with no executable, is dropped.
            if (VoipAppsHelper.IsVoipExe(app))
            {
                returnValue.Add(app);
            }
            else if (VoipAppsHelper.IsVoipAppName(app))
            {
                var exe = VoipAppsHelper.AppNameToExe(app);
                if (exe is not null)
                {
                    returnValue.Add(exe);
                }
            }
        }

        return returnValue;
    }

    protected override bool DidSessionStatesChange()
    {
        // EDGE CASE DEFECT: this does not detect session state changes
        return false;
    }

    public override void Invalidate()
    {
        // do nothing
    }
}
