using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using ElraBex.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Net10.Tests.Part004;
using TelbeRia.Enums;
using TelbeRia.Events;
using TelbeRia.Helper;
using TelbeRia.Models;
using Xunit;
using static Net10.Tests.Part005.AudioMachine;

namespace Net10.Tests.Part005;

/// <summary>Playback, resampling, recording, FX/APOs and tunings, SetupAPI, services.</summary>
[Collection("StandIn")]
public class AudioAndSystemTests
{
    private static readonly uint Pid = (uint)Environment.ProcessId;

    private static float[] Played(AudioMachine machine)
    {
        // Each endpoint's played audio is appended to one raw file named from its sanitized id.
        var bytes = File.ReadAllBytes(machine.Home.PathOf("audio", "played", StandIn.StandInHome.Sanitize(Speakers) + ".raw"));
        // The file holds 32-bit float samples, interleaved per channel.
        return MemoryMarshal.Cast<byte, float>(bytes).ToArray();
    }

    /// <summary>Tone on the left channel only, then a WAV file played to its end; the endpoint gets the samples.</summary>
    [Fact]
    public void ToneAndWavPlayOnTheEndpoint()
    {
        using var machine = new AudioMachine();
        using var enumerator = new CLMMDeviceEnumerator();
        var player = new AudioPlaybackHelper(enumerator.GetDevice(Speakers));
        player.InitializeSineGeneration(1000, 0.5, ChannelConfig.Left);
        player.Play();
        // Playback counts only once the session is Active, and the sleep lets about 300 ms be
        // written.
        StandInFolder.WaitFor(() => machine.Session(Speakers, Pid)["state"]!.ToString() == "Active");
        Thread.Sleep(300);
        player.Stop();
        var tone = Played(machine);
        // 48000 × 2 / 10 = 9600 floats, which is 100 ms of stereo at 48 kHz.
        Assert.True(tone.Length >= 48000 * 2 / 10);
        // Odd indexes are the right channel, silent for ChannelConfig.Left.
        Assert.All(tone.Where((_, i) => i % 2 == 1), sample => Assert.Equal(0f, sample));
        // Peak 0.5; sampled points may fall just short of it, hence the lower bound 0.45.
        Assert.InRange(tone.Where((_, i) => i % 2 == 0).Max(), 0.45f, 0.5f);
        Assert.Equal("Inactive", machine.Session(Speakers, Pid)["state"]!.ToString());

        var wav = machine.Home.PathOf("beep.wav");
        // 250 ms of 8 kHz mono is 2000 samples.
        WaveFileWriter.CreateWaveFile16(wav, new SignalGenerator(8000, 1) { Gain = 0.25 }.Take(TimeSpan.FromMilliseconds(250)));
        var stopped = new ManualResetEventSlim();
        // The handler is attached before Play so the stop at the end of the file is seen.
        player.OnAudioPlaybackChanged += (_, e) => { if (e.State == AudioPlaybackEventArgs.AudioState.IsStopped) stopped.Set(); };
        player.InitializeFromWavFile(wav);
        player.Play();
        Assert.True(stopped.Wait(5000));
        // Playing the whole file adds exactly its 2000 samples.
        Assert.Equal(tone.Length + 2000, Played(machine).Length);
    }

    /// <summary>A WAV file plays at the level set before Play, and a looping one still loops when played again after Stop.</summary>
    [Fact]
    public void WavPlaysAtItsLevelAndLoopsAfterAStop()
    {
        using var machine = new AudioMachine();
        using var enumerator = new CLMMDeviceEnumerator();
        var player = new AudioPlaybackHelper(enumerator.GetDevice(Speakers));
        var wav = machine.Home.PathOf("beep.wav");
        WaveFileWriter.CreateWaveFile16(wav, new SignalGenerator(8000, 1) { Gain = 0.25 }.Take(TimeSpan.FromMilliseconds(250)));
        player.InitializeFromWavFile(wav, shouldLoop: true);
        // Level 0.5 × gain 0.25 gives a peak of 0.125, inside 0.1–0.13.
        player.Level = 0.5;
        player.Play();
        player.Stop();
        var before = Played(machine).Length;

        player.Play();
        // More than 2000 new samples is more than one pass of the file, which proves it loops
        // after the earlier Stop.
        StandInFolder.WaitFor(() => Played(machine).Length > before + 2000);
        player.Stop();
        Assert.InRange(Played(machine)[before..].Max(), 0.1f, 0.13f);
    }

    /// <summary>Resampling one second of 16 kHz samples gives one second of 24 kHz WAV.</summary>
    [Fact]
    public void ResamplingWritesA24kHzWav()
    {
        // The short-to-ushort cast keeps the bit pattern of negative samples.
        var input = Enumerable.Range(0, 16000).Select(i => (ushort)(short)(10000 * Math.Sin(2 * Math.PI * 440 * i / 16000))).ToArray();

        using var reader = new WaveFileReader(new MemoryStream(SamplingHelper.ResampleAudio(input)));
        // The buffer is larger than the 24000 expected, so output that is too long would show in
        // the count.
        var samples = new float[48000];
        var count = reader.ToSampleProvider().Read(samples, 0, samples.Length);
        Assert.Equal(24000, reader.WaveFormat.SampleRate);
        // A margin of ±100 samples is allowed at the resampler's edges.
        Assert.InRange(count, 23900, 24100);
    }

    /// <summary>A recording session runs a capture stream on the mic; a disabled mic gives none.</summary>
    [Fact]
    public void RecordingSessionStartsAndStopsACaptureStream()
    {
        using var machine = new AudioMachine();
        using var enumerator = new CLMMDeviceEnumerator();
        using (new RecordingSession(enumerator.GetDevice(Mic)))
        {
            Assert.Equal("Active", machine.Session(Mic, Pid)["state"]!.ToString());
        }
        Assert.Equal("Inactive", machine.Session(Mic, Pid)["state"]!.ToString());

        // With the mic disabled and its sessions cleared, any session found later was made by this
        // recording.
        machine.Edit(Mic, e => { e["state"] = "Disabled"; e["sessions"] = new JsonArray(); });
        using (new RecordingSession(enumerator.GetDevice(Mic)))
        {
            Assert.Empty(machine.Endpoint(Mic)["sessions"]!.AsArray());
        }
    }

    /// <summary>
    /// FX disable purges the tunings and blocks publishing; enabling restores them and asks for a
    /// rewrite; an APO toggle writes its slot.
    /// </summary>
    [Fact]
    public void FxDisablePurgesTuningsAndEnableRestoresThem()
    {
        using var machine = new AudioMachine();
        string[] fx = ["registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "mmdevices", "audio", "render",
            "{aaaaaaaa-0000-0000-0000-000000000001}", "fxproperties"];
        string[] tunings = [.. fx, "{22dee710-9fbd-45d7-a10b-98e24bacf4f6}"];
        // The first slot names the CLSID that classes\clsid below names "Brinovel Enhance". The
        // second lists one more APO.
        machine.Home.Write("""
            <values><value name="{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},7" type="string">{FA303F1C-D02D-4222-8A4B-AADDBEB87BD2}</value>
            <value name="{d3993a3f-99c2-4402-b5ec-a92a0367664b},7" type="string-array"><string>{C18E2F7E-933D-4965-B7D1-1EEF228D2AF3}</string></value></values>
            """, [.. fx, "values.xml"]);
        // A value named "" is the key's default value.
        machine.Home.Write("""<values><value name="" type="string">Brinovel Enhance</value></values>""",
            "registry", "LocalMachine", "software", "classes", "clsid", "{fa303f1c-d02d-4222-8a4b-aaddbeb87bd2}", "values.xml");
        using var enumerator = new CLMMDeviceEnumerator();
        using var client = new AudioDeviceNotificationClient(enumerator);
        using var device = new ApoDevice(enumerator.GetDevice(Speakers), client, enumerator);
        var tuning = new Tuning("EfxL", "EfxR", new TuningVersion(1, 2, 3), new TuningVersion(1, 2, 3), FxType.Efx, AudioSignalProcessingMode.Default);
        ApoHelper.WriteTuning(device, tuning, "/tunings", ApoHelper.TuningsLocation.Default);
        ApoHelper.WriteTuning(device, tuning, "/tunings", ApoHelper.TuningsLocation.Volatile);
        var apos = new DeviceApos(device);
        Assert.True(device.IsBrinovelApoEnabled);
        Assert.Equal("Brinovel Enhance", apos.SupportedFxDetails.Single().AvailableApos.Single().ClassName);

        // Disabling FX must purge the tuning from both locations and set TelvevexBlocked to 1.
        apos.IsFxDisabled = true;
        Assert.False(device.IsBrinovelApoEnabled);
        Assert.DoesNotContain("/tunings/EfxL", machine.Home.Read([.. tunings, "default", "values.xml"]));
        Assert.DoesNotContain("/tunings/EfxL", machine.Home.Read([.. tunings, "volatile", "values.xml"]));
        Assert.Contains("""TelvevexBlocked" type="int">1<""", machine.Home.Read([.. fx, "values.xml"]));

        apos.IsFxDisabled = false;
        Assert.True(device.IsBrinovelApoEnabled);
        Assert.Contains("/tunings/EfxL", machine.Home.Read([.. tunings, "default", "values.xml"]));
        Assert.Contains("/tunings/EfxL", machine.Home.Read([.. tunings, "volatile", "values.xml"]));
        Assert.Contains("""TelvevexBlocked" type="int">0<""", machine.Home.Read([.. fx, "values.xml"]));

        // Turning one APO off empties its slot's value.
        apos.SupportedFxDetails.Single().AvailableApos.Single().IsEnabled = false;
        Assert.Contains("""name="{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},7" type="string"></value>""", machine.Home.Read([.. fx, "values.xml"]));
    }

    /// <summary>
    /// SetupAPI: a present device found by friendly name, its driver key read, then disabled and enabled;
    /// a device that refuses to be disabled makes the call throw.
    /// </summary>
    [Fact]
    public void SetupApiFindsAndDisablesADevice()
    {
        using var machine = new AudioMachine();
        // The first device has the same name but is not present, so FindBy must skip it.
        machine.Home.Write("""
            { "devices": [
              { "instanceId": "SDCA\\GONE", "friendlyName": "Brinovel SDCA", "present": false },
              { "instanceId": "SDCA\\FUNC_4243\\1", "friendlyName": "Brinovel SDCA", "driverKey": "{4d36e96c-e325-11ce-bfc1-08002be10318}\\0007",
                "siblings": ["SWD\\MMDEVAPI\\A", "SWD\\MMDEVAPI\\B"], "present": true, "enabled": true } ] }
            """, "setupapi", "devices.json");

        // The friendly name matches regardless of case.
        using (var device = SetupApiHelper.FindBy(SetupApiHelper.PropertyKeyType.FriendlyName, "brinovel sdca")!)
        {
            Assert.Equal(@"{4d36e96c-e325-11ce-bfc1-08002be10318}\0007", device.GetDeviceStringProperty(SetupApiHelper.PropertyKeyType.DriverKey));
            // Siblings come back as one string with each entry ended by NUL.
            Assert.Equal(["SWD\\MMDEVAPI\\A", "SWD\\MMDEVAPI\\B"],
                device.GetDeviceStringProperty(SetupApiHelper.PropertyKeyType.Siblings)!.Split('\0', StringSplitOptions.RemoveEmptyEntries));
            device.EnableDevice(false);
            Assert.Contains("\"enabled\": false", machine.Home.Read("setupapi", "devices.json"));
            device.EnableDevice(true);
        }
        Assert.Contains("\"enabled\": true", machine.Home.Read("setupapi", "devices.json"));
        // A name no device in devices.json has gives null.
        Assert.Null(SetupApiHelper.FindBy(SetupApiHelper.PropertyKeyType.FriendlyName, "Speakers"));

        machine.Home.Write("""
            { "devices": [ { "instanceId": "SDCA\\FUNC_4243\\1", "friendlyName": "Brinovel SDCA", "present": true, "enabled": true, "disableable": false } ] }
            """, "setupapi", "devices.json");
        using var fixedDevice = SetupApiHelper.FindBy(SetupApiHelper.PropertyKeyType.FriendlyName, "Brinovel SDCA")!;
        // A device marked not disableable makes disabling throw.
        Assert.Throws<COMException>(() => fixedDevice.EnableDevice(false));
    }

    /// <summary>Service restart: a running service is stopped, waited for, and started again.</summary>
    [Fact]
    public void ServiceRestartStopsThenStarts()
    {
        using var machine = new AudioMachine();
        machine.Home.Write("Running", "services", "AudioSrv");

        ServiceHelper.RestartService("AudioSrv");
        // The restart may finish on another thread, so the test waits for Running.
        StandInFolder.WaitFor(() => machine.Home.Read("services", "AudioSrv") == "Running");
        // The service log shows the order: stop first, then start.
        Assert.Equal(["stop", "start"], machine.Home.Read("services", "AudioSrv.log").Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }
}
