using ElraBex.Helper;
using ElteRen.Helper;
using ElteRen.Interfaces;
using ElteRen.Models;
using ElteRen.Models.Fakes;
using Net10.Tests.Part004;
using Windows.Devices.Sensors;
using Xunit;
using Feature = ElraBex.Helper.FeatureToggles.Feature;

namespace Net10.Tests.Part006;

/// <summary>The condition sources as SourceModelManager picks them: fakes, sensors, audio sessions.</summary>
[Collection("StandIn")]
public class SourceTests
{
    private const string HingeSensor = "020b0000-0000-0000-0000-000000000000.json";

    /// <summary>The fake toggles choose the fakes and feed them; a changed toggle is watched.</summary>
    [Fact]
    public void FakeTogglesChooseAndFeedTheFakes()
    {
        using var machine = new ElteRenMachine("""
            <value name="FakeOrientation" type="string">Faceup</value>
            <value name="FakeDisplayOrientation" type="string">Portrait</value>
            <value name="FakeContortion" type="string">Tent</value>
            <value name="FakeVoipApps" type="string">Zoom</value>
            """);

        var orientation = ElteRenMachine.Service<IProvideOrientation>();
        Assert.IsType<FakeOrientation>(orientation);
        Assert.Equal(SimpleOrientation.Faceup, orientation.ReportedOrientation);
        Assert.Equal(DisplayOrientation.Portrait, orientation.ReportedDisplayOrientation);
        Assert.IsType<FakeVoipDetectionModel>(ElteRenMachine.Service<IProvideVoipDetection>());
        // The toggle value "Zoom" comes back as the lower-case exe name "zoom.exe".
        Assert.Equal("zoom.exe", Assert.Single(ElteRenMachine.Service<IProvideVoipDetection>().ReportedVoipAppModels).ExeName);
        // The fake contortion is published as the lid position.
        Assert.Equal((int)Contortion.Tent, machine.LastLidPosition());

        // A toggle changed at run time is picked up and published again.
        FeatureToggles.SetValue(Feature.FakeContortion, "Tablet");
        StandInFolder.WaitFor(() => machine.LastLidPosition() == (int)Contortion.Tablet);
        Assert.Equal(Contortion.Tablet, ElteRenMachine.Service<IProvideContortion>().ReportedContortion);
    }

    /// <summary>The orientation sensor and the integrated display's rotation, and their changes.</summary>
    [Fact]
    public void OrientationComesFromTheSensorAndTheDisplay()
    {
        using var machine = new ElteRenMachine(state: home =>
        {
            home.Write("Rotated90DegreesCounterclockwise", "sensors", "orientation.txt");
            // Only the internal display counts: its 90 rotation gives Portrait, and the external
            // display is ignored.
            home.Write("""[ { "FriendlyName": "External", "Internal": false, "Rotation": 0 }, { "FriendlyName": "Built-in", "Internal": true, "Rotation": 90 } ]""",
                "display", "displays.json");
        });

        var orientation = ElteRenMachine.Service<IProvideOrientation>();
        Assert.IsType<OrientationModel>(orientation);
        Assert.Equal(SimpleOrientation.Rotated90DegreesCounterclockwise, orientation.ReportedOrientation);
        Assert.Equal(DisplayOrientation.Portrait, orientation.ReportedDisplayOrientation);

        // Handlers may run on other threads, so the list is locked.
        var changes = new List<object>();
        orientation.OrientationChanged += (_, e) => { lock (changes) changes.Add(e.Orientation); };
        orientation.DisplayOrientationChanged += (_, e) => { lock (changes) changes.Add(e.Orientation); };
        machine.Home.Write("Faceup", "sensors", "orientation.txt");
        // The external display is gone, and rotation 180 gives LandscapeFlipped.
        machine.Home.Write("""[ { "FriendlyName": "Built-in", "Internal": true, "Rotation": 180 } ]""", "display", "displays.json");
        // One change from each source, and no more.
        StandInFolder.WaitFor(() => { lock (changes) return changes.Count == 2; });
        Assert.Contains(SimpleOrientation.Faceup, changes);
        Assert.Contains(DisplayOrientation.LandscapeFlipped, changes);
    }

    /// <summary>With no integrated display, the display orientation is the current settings' rotation.</summary>
    [Fact]
    public void DisplayOrientationWithoutAnIntegratedDisplayIsTheCurrentRotation()
    {
        using var home = new StandInFolder();
        // With no internal display, the external display's rotation of 90 is used.
        home.Write("""[ { "FriendlyName": "External", "Internal": false, "Rotation": 90 } ]""", "display", "displays.json");

        Assert.Equal(DisplayOrientation.Portrait, DisplayOrientationHelper.GetDisplayOrientation());
    }

    /// <summary>The hinge sensor's angles give posture and angles; a new posture is published.</summary>
    [Fact]
    public void HingeSensorGivesPostureAndAngles()
    {
        using var machine = new ElteRenMachine(state: home =>
            home.Write("""{ "CustomValue1": 200, "CustomValue2": 95 }""", "sensors", HingeSensor));

        var contortion = ElteRenMachine.Service<IProvideContortion>();
        Assert.IsType<ContortionModel>(contortion);
        StandInFolder.WaitFor(() => contortion.ReportedContortion == Contortion.Tent);
        Assert.Equal((200, 95), (contortion.HingeAngle, contortion.ScreenAngle));

        // A hinge of 3 gives Closed.
        machine.Home.Write("""{ "CustomValue1": 3, "CustomValue2": 95 }""", "sensors", HingeSensor);
        StandInFolder.WaitFor(() => machine.LastLidPosition() == (int)Contortion.Closed);
        Assert.Equal(3, contortion.HingeAngle);
    }

    /// <summary>A VoIP app's sessions on the Brinovel speakers and a mic; polling stops while locked.</summary>
    [Fact]
    public void VoipAppsAreDetectedAndPollingPausesWhileLocked()
    {
        using var machine = new ElteRenMachine();

        // The cast to the base type reaches TimerEnabled.
        var voip = (VoipDetectionModelBase)ElteRenMachine.Service<IProvideVoipDetection>();
        var teams = Assert.Single(voip.ReportedVoipAppModels);
        Assert.Equal("teams.exe", teams.ExeName);
        // Teams has a session on each endpoint and is reported by its lower-case exe name.
        Assert.Equal([ElteRenMachine.Speakers], teams.PlaybackDevices);
        Assert.Equal([ElteRenMachine.Mic], teams.RecordingDevices);

        machine.Home.Write("SessionLock", "session", "switch");
        StandInFolder.WaitFor(() => !voip.TimerEnabled);
        machine.Home.Write("SessionUnlock", "session", "switch");
        StandInFolder.WaitFor(() => voip.TimerEnabled);

        // With both sessions Inactive, Teams drops out once the polling catches up.
        machine.Home.Write(ElteRenMachine.EndpointsJson(0.5, "Inactive", false), ElteRenMachine.EndpointsFile);
        StandInFolder.WaitFor(() => voip.ReportedVoipAppModels.Count == 0, 15000);
    }

    /// <summary>
    /// Equal app models hash alike; overrides added and removed on one thread leave the app list
    /// readable on another.
    /// </summary>
    [Fact]
    public async Task VoipAppModelsHashByContentAndOverridesChangeWhileRead()
    {
        // No manager is started, so only the overrides change the app list.
        using var machine = new ElteRenMachine(start: false);
        // The two exe names differ only in case, yet the set holds one model.
        Assert.Single(new HashSet<VoipAppModel> { new("Teams.exe", true), new("teams.exe", true) });

        var voip = ElteRenMachine.Service<IProvideVoipDetection>();
        voip.VoipAppsOverridden = true;
        var writer = Task.Run(() =>
        {
            for (var i = 0; i < 10000; i++)
            {
                VoipAppsHelper.VoipApps.ForEach(voip.AddOverriddenVoipApp);
                VoipAppsHelper.VoipApps.ForEach(voip.RemoveOverriddenVoipApp);
            }
        });
        while (!writer.IsCompleted) _ = voip.ReportedVoipAppModelsUnfiltered;
        await writer;
    }
}
