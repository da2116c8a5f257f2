using System.Reflection;
using System.Text.Json.Nodes;
using ElraBex.Helper;
using ElraBex.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Net10.Tests.Part004;

namespace Net10.Tests.Part005;

/// <summary>
/// A STANDIN_HOME holding a laptop: Brinovel speakers (model found through the topology hop to the
/// SDCA adapter), Brinovel headphones (model in the interface key) and a plain microphone with a
/// boost control on its adapter; toggles cleared and a host with the registry data store.
/// </summary>
internal sealed class AudioMachine : IDisposable
{
    /// <summary>
    /// The last two characters of each id, "1}", "2}" and "3}", go into the session ids that
    /// AddSession builds.
    /// </summary>
    public const string Speakers = "{0.0.0.00000000}.{aaaaaaaa-0000-0000-0000-000000000001}";
    public const string Headphones = "{0.0.0.00000000}.{aaaaaaaa-0000-0000-0000-000000000002}";
    public const string Mic = "{0.0.1.00000000}.{aaaaaaaa-0000-0000-0000-000000000003}";
    public static readonly string[] EndpointsFile = ["audio", "endpoints.json"];

    public AudioMachine(string? toggles = null)
    {
        Home = new StandInFolder();
        Home.Write($$"""
            { "endpoints": [
              { "id": "{{Speakers}}", "name": "Speakers (Brinovel SDCA)", "interfaceName": "Brinovel SDCA", "flow": "Render",
                "state": "Active", "formFactor": "Speakers", "interfaceKey": "SWD#MMDEVAPI#SPK", "connectedTo": ["SDCA#MAN_01FA&FUNC_4243#1"],
                "volume": 0.5, "mute": false, "default": ["Console", "Multimedia"], "sessions": [] },
              { "id": "{{Headphones}}", "name": "Headphones (Brinovel SDCA)", "interfaceName": "Brinovel SDCA", "flow": "Render",
                "state": "Active", "formFactor": 3, "interfaceKey": "SDCA#MAN_01FA&FUNC_4243#2", "volume": 1.0, "sessions": [] },
              { "id": "{{Mic}}", "name": "Microphone (Realtek Audio)", "interfaceName": "Realtek Audio", "flow": "Capture",
                "state": "Active", "formFactor": "Microphone", "interfaceKey": "HDAUDIO#FUNC_01&VEN_10EC#3", "connectedTo": ["HDAUDIO#MICADAPTER"],
                "default": ["Console", "Multimedia", "Communications"], "sessions": [] } ],
              "adapters": [
              { "id": "SDCA#MAN_01FA&FUNC_4243#1", "name": "Brinovel SDCA", "connectedTo": ["{{Speakers}}"] },
              { "id": "HDAUDIO#MICADAPTER", "name": "Realtek Audio", "connectedTo": ["{{Mic}}"],
                "parts": [ { "name": "Capture Volume" }, { "name": "Microphone Boost", "level": 10.0 } ] } ] }
            """, EndpointsFile);
        // With no toggles, no values.xml is written at all.
        if (toggles != null)
        {
            Home.Write($"<values>{toggles}</values>", "registry", "CurrentUser", "software", "brinovel logic", "pellavia", "featuretoggles", "values.xml");
        }

        // The field is static, so a value left by an earlier test in the same process would
        // otherwise carry over.
        typeof(FeatureToggles).GetField("_accessibilityUnlocked", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        // This reset comes after the toggles file is written, so it sees that file.
        FeatureToggles.ResetEnabledFeatures(new RegistryDataStore());
        HostHelper.Initialize((_, services) => services.AddSingleton<IDataStore, RegistryDataStore>());
        LogHelper.UseMockLogger();
    }

    public StandInFolder Home { get; }

    /// <summary>
    /// Parses the file again on each call and returns a detached copy, so changes to the result are
    /// not saved. Throws if no endpoint has this id.
    /// </summary>
    public JsonObject Endpoint(string id) =>
        JsonNode.Parse(Home.Read(EndpointsFile))!["endpoints"]!.AsArray().OfType<JsonObject>().First(e => (string?)e["id"] == id);

    /// <summary>Edits one endpoint in the state file, as a user or Windows would change it.</summary>
    public void Edit(string id, Action<JsonObject> change)
    {
        // Read, change, write back the whole file. If the id is missing, First throws before
        // anything is written.
        var root = JsonNode.Parse(Home.Read(EndpointsFile))!;
        change(root["endpoints"]!.AsArray().OfType<JsonObject>().First(e => (string?)e["id"] == id));
        Home.Write(root.ToJsonString(), EndpointsFile);
    }

    /// <summary>
    /// The session id is exe, pid and the endpoint id's last two characters, e.g. "Teams.exe-42-1}"
    /// on Speakers. Volume always starts at 1.0.
    /// </summary>
    public void AddSession(string id, string exe, uint pid, string state = "Active", double peak = 0.5, bool mute = false) =>
        Edit(id, e => e["sessions"]!.AsArray().Add(new JsonObject
        {
            ["id"] = $"{exe}-{pid}-{id[^2..]}", ["pid"] = pid, ["exe"] = exe, ["state"] = state, ["peak"] = peak, ["mute"] = mute, ["volume"] = 1.0
        }));

    /// <summary>
    /// Returns the first session with this pid on the endpoint.
    /// </summary>
    public JsonObject Session(string id, uint pid) =>
        Endpoint(id)["sessions"]!.AsArray().OfType<JsonObject>().First(s => (uint)s["pid"]! == pid);

    /// <summary>
    /// Only the folder is disposed; the host and the static toggle state stay as they are.
    /// </summary>
    public void Dispose() => Home.Dispose();
}
