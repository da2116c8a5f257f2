using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using ElraBex.JackRetask;
using ElraBex.Models;
using NAudio.CoreAudioApi;
using Net10.Tests.Part004;
using TelbeRia.Events;
using TelbeRia.Helper;
using TelbeRia.Models;
using Xunit;
using static Net10.Tests.Part005.AudioMachine;

namespace Net10.Tests.Part005;

/// <summary>TelbeRia's device jobs on the Core Audio stand-in.</summary>
[Collection("StandIn")]
public class DeviceTests
{
    /// <summary>
    /// Sessions under this process's own pid count as this process; any other pid, such as 4242,
    /// belongs to another process.
    /// </summary>
    private static readonly uint Pid = (uint)Environment.ProcessId;

    /// <summary>Device list, add/remove and default-device events.</summary>
    [Fact]
    public void DeviceListFollowsEndpointsAndTheDefault()
    {
        // The using declarations dispose in reverse order: manager, then client, enumerator, and
        // last the machine's folder.
        using var machine = new AudioMachine();
        using var enumerator = new CLMMDeviceEnumerator();
        using var client = new AudioDeviceNotificationClient(enumerator);
        using var manager = new DeviceManager<ApoDevice>(enumerator, client);

        // Only the render endpoints are listed; the capture mic is left out.
        Assert.Equal([Speakers, Headphones], manager.GetPlaybackDevices().Select(d => d.Id));
        Assert.Equal([Mic], manager.GetRecordingDevices().Select(d => d.Id));
        // Events can arrive off the test thread, so they are queued concurrently and polled with
        // WaitFor.
        var changes = new ConcurrentQueue<string>();
        manager.DeviceChanged += (_, e) => changes.Enqueue($"{e.EventType} {e.Device.Id}");
        DefaultDeviceEventArgs? newDefault = null;
        client.OnDefaultEndpointChanged += (_, e) => newDefault = e;

        // An Unplugged state is reported as a Remove, and setting it back to Active as an Add.
        machine.Edit(Headphones, e => e["state"] = "Unplugged");
        StandInFolder.WaitFor(() => changes.Contains($"Remove {Headphones}"));
        Assert.Equal([Speakers], manager.GetPlaybackDevices().Select(d => d.Id));
        machine.Edit(Headphones, e => e["state"] = "Active");
        StandInFolder.WaitFor(() => changes.Contains($"Add {Headphones}"));

        // Speakers keeps only Console, so the Multimedia role moves to Headphones. The wait
        // matches that exact event because other default events may arrive first.
        machine.Edit(Speakers, e => e["default"] = new JsonArray("Console"));
        machine.Edit(Headphones, e => e["default"] = new JsonArray("Multimedia"));
        StandInFolder.WaitFor(() => newDefault is { DeviceId: Headphones, Role: Role.Multimedia, Flow: DataFlow.Render });
        // GetDefaultAudioEndpoint is nullable, hence the null-forgiving operator.
        Assert.Equal(Headphones, enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)!.ID);
    }

    /// <summary>Brinovel model from the interface key, through the topology hop, and pretended by a toggle.</summary>
    [Fact]
    public void BrinovelModelsAreDetectedAndPretended()
    {
        // The toggle makes the mic pretend to be a Buffett model.
        using var machine = new AudioMachine("""<value name="PretendBrinovelModels" type="string">Microphone=Buffett</value>""");
        using var enumerator = new CLMMDeviceEnumerator();
        using var client = new AudioDeviceNotificationClient(enumerator);
        using var manager = new DeviceManager<ApoDevice>(enumerator, client);

        // Brinovel data is read only after device initialization has finished.
        manager.InitializedDevicesTask.Wait();
        var speakers = manager.GetDeviceById(Speakers).BrinovelDeviceData;
        // The speakers' instance path is the adapter reached through connectedTo, not their own
        // interface key "SWD#MMDEVAPI#SPK".
        Assert.Equal((BrinovelModel.Cohen, true, false, "SDCA#MAN_01FA&FUNC_4243#1"),
            (speakers.Model, speakers.IsBrinovelCodec, speakers.IsPretendBrinovelDevice, speakers.DeviceInstancePath));
        // The file gives this form factor as the number 3, not as a name.
        Assert.Equal(EndpointFormFactor.Headphones, manager.GetDeviceById(Headphones).FormFactor);
        var mic = manager.GetDeviceById(Mic).BrinovelDeviceData;
        // A pretended device keeps the path from its own interface key.
        Assert.Equal((BrinovelModel.Buffett, true, true, "HDAUDIO#FUNC_01&VEN_10EC#3"),
            (mic.Model, mic.IsBrinovelSmartAmp, mic.IsPretendBrinovelDevice, mic.DeviceInstancePath));
        // The pretended mic is not counted as a codec device.
        Assert.Equal([Speakers, Headphones], manager.GetBrinovelCodecDevices().Select(d => d.Id));
        Assert.Equal(Speakers, manager.GetFirstBrinovelCodecDevice()!.Id);
    }

    /// <summary>Sessions: exe to pid map follows session state events and survives a session manager refresh, levels per pid.</summary>
    [Fact]
    public void SessionsMapExesToPidsWithLevels()
    {
        using var machine = new AudioMachine();
        machine.AddSession(Speakers, "Teams.exe", Pid);
        machine.AddSession(Speakers, "Zoom.exe", 1, "Inactive");
        using var enumerator = new CLMMDeviceEnumerator();
        using var sessions = new DeviceAudioSessions(enumerator.GetDevice(Speakers));

        // Zoom's session is Inactive, so only Teams is mapped.
        Assert.Equal(["Teams.exe"], sessions.GetExeToPidMap().Keys);
        var updated = 0;
        sessions.ExePidMapUpdated += (_, _) => Interlocked.Increment(ref updated);
        // Index 1 is Zoom, the second session added.
        machine.Edit(Speakers, e => e["sessions"]![1]!["state"] = "Active");
        StandInFolder.WaitFor(() => updated > 0);
        Assert.Equal(["Teams.exe", "Zoom.exe"], sessions.GetExeToPidMap().Keys.Order());
        // The filter keeps only this process's pid, so Zoom's pid 1 is left out.
        Assert.Equal([0.5, 0.5], sessions.QueryLevels(pid => pid == Pid)[Pid]);

        // A refresh of the session manager must not lose the mapping built from the events.
        sessions.RefreshAudioSessionManager();
        Assert.Equal(["Teams.exe", "Zoom.exe"], sessions.GetExeToPidMap().Keys.Order());
    }

    /// <summary>Activity monitor: peak, rogue audio of another process, session levels (none for empty peaks) and volume events.</summary>
    [Fact]
    public void ActivityMonitorReportsPeaksRogueAudioAndVolume()
    {
        using var machine = new AudioMachine();
        using var enumerator = new CLMMDeviceEnumerator();
        using var client = new AudioDeviceNotificationClient(enumerator);
        using var device = new ApoDevice(enumerator.GetDevice(Speakers), client, enumerator);
        using var monitor = new DeviceActivityMonitor(device);
        var events = new ConcurrentQueue<DeviceActivityEventArgs.Type>();
        monitor.DeviceActivity += (_, e) => events.Enqueue(e.EventType);
        Assert.True(monitor.IsMonitoring);

        // The pid is not this process's, so the session counts as rogue audio.
        machine.AddSession(Speakers, "Spotify.exe", 4242, peak: 0.8);
        StandInFolder.WaitFor(() => monitor.DetectedRogueAudio && monitor.PeakLevel > 0);
        // The device peak is 0.4 with the session peak at 0.8 and the speakers' volume at 0.5,
        // while the per-pid maximum below is the session's own 0.8.
        Assert.Equal(0.4, monitor.PeakLevel, 3);
        Assert.Equal(0.8, monitor.GetMaxLevelForProcessId(4242), 3);
        machine.Edit(Speakers, e => e["volume"] = 0.25);
        StandInFolder.WaitFor(() => events.Contains(DeviceActivityEventArgs.Type.VolumeChanged));
        Assert.Equal(0.25f, monitor.VolumeChangedData!.MasterVolume);
        Assert.Contains(DeviceActivityEventArgs.Type.RogueAudioChanged, events);
        Assert.Contains(DeviceActivityEventArgs.Type.SessionLevelsChanged, events);

        // An empty peaks array clears the rogue audio and drops the pid's level to 0.
        machine.Edit(Speakers, e => e["sessions"]![0]!["peaks"] = new JsonArray());
        StandInFolder.WaitFor(() => !monitor.DetectedRogueAudio);
        Assert.Equal(0.0, monitor.GetMaxLevelForProcessId(4242));
    }

    /// <summary>Mic boost: the part named in the registry is found downstream of the mic.</summary>
    [Fact]
    public void MicBoostIsFoundThroughTheTopology()
    {
        using var machine = new AudioMachine();
        // The Name under this media category key must equal the adapter part's name "Microphone
        // Boost".
        machine.Home.Write("""<values><value name="Name" type="string">Microphone Boost</value></values>""",
            "registry", "LocalMachine", "system", "controlset001", "control", "mediacategories", "{2bc31d6a-96e3-11d2-ac4c-00c04f8efb68}", "values.xml");
        using var enumerator = new CLMMDeviceEnumerator();

        // The speakers' adapter has no such part, so there is no boost.
        Assert.Null(MicHelper.GetMicBoost(enumerator, Speakers));
        Assert.NotNull(MicHelper.GetMicBoost(enumerator, Mic));
    }

    /// <summary>Jack retask: sessions muted on the old Brinovel endpoint, unmuted once they run on the new one or the wait ends.</summary>
    [Fact]
    public void SessionsAreMutedAroundAJackRetask()
    {
        using var machine = new AudioMachine("""
            <value name="EnableMuteUnmute" type="string">True</value><value name="WaitInValidation" type="string">True</value>
            """);
        machine.AddSession(Speakers, "Teams.exe", Pid);
        // Teams also has an idle session on the new endpoint. Idle.exe (pid 77) has one only
        // there.
        machine.AddSession(Headphones, "Teams.exe", Pid, "Inactive");
        machine.AddSession(Headphones, "Idle.exe", 77, "Inactive");
        using var enumerator = new CLMMDeviceEnumerator();
        var muteManager = new MuteManager(enumerator);

        // Teams is muted on both endpoints. Pid 77 has no session on the old endpoint and stays
        // unmuted.
        muteManager.MuteSessions(eAudioJackType.Speaker, eAudioJackType.Headphone);
        Assert.True((bool)machine.Session(Speakers, Pid)["mute"]!);
        Assert.True((bool)machine.Session(Headphones, Pid)["mute"]!);
        Assert.False((bool)machine.Session(Headphones, 77)["mute"]!);

        // Index 0 on Headphones is Teams, the first session added there.
        machine.Edit(Headphones, e => e["sessions"]![0]!["state"] = "Active");
        muteManager.UnmuteSessions(eAudioJackType.Speaker, eAudioJackType.Headphone);
        Assert.False((bool)machine.Session(Speakers, Pid)["mute"]!);
        Assert.False((bool)machine.Session(Headphones, Pid)["mute"]!);

        // A session that stays idle on the new endpoint is unmuted once the wait for it ends.
        muteManager.MuteSessions(eAudioJackType.Speaker, eAudioJackType.Headphone);
        machine.Edit(Headphones, e => e["sessions"]![0]!["state"] = "Inactive");
        muteManager.UnmuteSessions(eAudioJackType.Speaker, eAudioJackType.Headphone);
        Assert.False((bool)machine.Session(Headphones, Pid)["mute"]!);
    }
}
