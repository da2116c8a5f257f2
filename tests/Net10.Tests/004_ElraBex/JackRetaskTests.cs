using Xunit;
using ElraBex.JackRetask;

namespace Net10.Tests.Part004;

[Collection("StandIn")]
public class JackRetaskTests
{
    private const string DeviceId = "{0.0.0.00000000}.{6b9b2b52-0000-4000-8000-00000000000a}";
    /// <summary>
    /// The file name is the device id with each brace replaced by '_'.
    /// </summary>
    private static readonly string[] State = ["audio", "modules", "_0.0.0.00000000_._6b9b2b52-0000-4000-8000-00000000000a_.json"];

    /// <summary>The jack module is found through the device's interface, read and set.</summary>
    [Fact]
    public async Task JackTypeIsReadAndSetThroughTheAudioDeviceModule()
    {
        using var home = new StandInFolder();
        // The jack interface class lets the device be found through the endpoint list.
        home.Write($$"""
            { "endpoints": [ { "id": "{{DeviceId}}", "name": "Speakers (Contoso)", "flow": "Render", "state": "Active",
                               "interfaceClasses": ["{37619B5B-7F6A-40F3-873A-A7776D7217AA}"] } ] }
            """, "audio", "endpoints.json");
        // jackType 1 is Headphone. supportedJackTypes 14 is 2 | 4 | 8: Headphone, Speaker and
        // LineOut.
        home.Write("""
            { "modules": [ { "classId": "{CF38F1CC-9147-4237-AFB3-F1DD00C26BBC}", "instanceId": 1111688720 } ],
              "jackType": 1, "supportedJackTypes": 14 }
            """, State);

        var comm = new JackRetaskComm();
        var changes = new List<eAudioJackType>();
        comm.JackChanged += (_, e) => changes.Add(e.AudioJackType);

        Assert.True(comm.IsAvailable);
        Assert.Equal(eAudioJackType.Headphone, await comm.GetJackTypeAsync());
        Assert.Equal(SUPPORTED_AUDIO_JACK_TYPES.Headphone | SUPPORTED_AUDIO_JACK_TYPES.Speaker | SUPPORTED_AUDIO_JACK_TYPES.LineOut,
            await comm.GetSupportedJackTypesBitmapAsync());

        await comm.SetJackTypeAsync(eAudioJackType.LineOut);

        Assert.Equal(eAudioJackType.LineOut, await comm.GetJackTypeAsync());
        // LineOut is stored as 3.
        Assert.Contains("\"jackType\": 3", home.Read(State));
        StandInFolder.WaitFor(() => changes.Contains(eAudioJackType.LineOut));
        // KSPROPERTY set F215121A-..., id 1, flags SET (2), then the jack type 3.
        Assert.Contains("1A1215F2AA95504E9504697E55E583AB010000000200000003000000",
            home.Read(State[0], State[1], Path.ChangeExtension(State[2], ".log")));
    }

    /// <summary>A device whose modules are not the supported jack modules is unavailable, and getters answer Undefined.</summary>
    [Fact]
    public async Task UnsupportedModuleLeavesTheJackUndefined()
    {
        using var home = new StandInFolder();
        // Only the instance id differs from the supported module, and that alone makes the jack
        // unavailable.
        home.Write("""{ "modules": [ { "classId": "{CF38F1CC-9147-4237-AFB3-F1DD00C26BBC}", "instanceId": 1 } ], "jackType": 2 }""", State);

        var comm = new JackRetaskComm(DeviceId);

        Assert.False(comm.IsAvailable);
        Assert.Equal(eAudioJackType.Undefined, await comm.GetJackTypeAsync());
    }
}
