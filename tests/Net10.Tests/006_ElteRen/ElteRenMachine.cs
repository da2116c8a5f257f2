using System.Reflection;
using ElraBex.Helper;
using ElteRen.Models;
using Microsoft.Extensions.DependencyInjection;
using Net10.Tests.Part004;

namespace Net10.Tests.Part006;

/// <summary>
/// A STANDIN_HOME holding a laptop with Brinovel speakers (a control module, volume 0.5) and a
/// microphone, Teams (this test process) in a call on both, a use-case INI and the given toggles;
/// then the host as ClabProcess builds it and SourceModelManager.CreateAndStart.
/// </summary>
internal sealed class ElteRenMachine : IDisposable
{
    public const string Speakers = "{0.0.0.00000000}.{bbbbbbbb-0000-0000-0000-000000000001}";
    public const string Mic = "{0.0.1.00000000}.{bbbbbbbb-0000-0000-0000-000000000002}";
    public const string Headphones = "{0.0.0.00000000}.{bbbbbbbb-0000-0000-0000-000000000003}";
    /// <summary>
    /// The headphones id with its braces as underscores, the same form as the module file names.
    /// </summary>
    public const string HeadphonesModules = "_0.0.0.00000000_._bbbbbbbb-0000-0000-0000-000000000003_";
    public static readonly string[] EndpointsFile = ["audio", "endpoints.json"];
    /// <summary>
    /// The speakers' module log, named in that underscore form.
    /// </summary>
    public static readonly string[] XuLog = ["audio", "modules", "_0.0.0.00000000_._bbbbbbbb-0000-0000-0000-000000000001_.log"];
    public static readonly string[] FxProperties = ["registry", "LocalMachine", "software", "microsoft", "windows", "currentversion",
        "mmdevices", "audio", "render", "{bbbbbbbb-0000-0000-0000-000000000001}", "fxproperties", "values.xml"];

    /// <summary>
    /// With start false, no manager is created and nothing waits for a publish.
    /// </summary>
    public ElteRenMachine(string toggles = "", Action<StandInFolder>? state = null, bool start = true)
    {
        Home = new StandInFolder();
        // Volume 0.5, Teams sessions Active, speakers unmuted.
        Home.Write(EndpointsJson(0.5, "Active", false), EndpointsFile);
        Home.Write("""{ "modules": [ { "classId": "{8640D53B-D93C-4541-9FBF-09268A7FC943}", "instanceId": 1 } ] }""",
            "audio", "modules", "_0.0.0.00000000_._bbbbbbbb-0000-0000-0000-000000000001_.json");
        Home.Write("""
            [Teams call]
            apps=Teams
            endpoints=Speakers
            efx_left=EFX_CALL_L
            efx_right=EFX_CALL_R
            [Tent]
            contortions=Tent
            endpoints=Speakers
            efx_left=EFX_TENT_L
            efx_right=EFX_TENT_R
            [Default]
            endpoints=Speakers
            efx_left=EFX_DEF_L
            efx_right=EFX_DEF_R
            """, "usecases.ini");
        // The toggles are appended as further value elements next to UseCaseIniPath, which holds
        // the INI's full path.
        Home.Write($"""<values><value name="UseCaseIniPath" type="string">{Home.PathOf("usecases.ini")}</value>{toggles}</values>""",
            "registry", "CurrentUser", "software", "brinovel logic", "pellavia", "featuretoggles", "values.xml");
        // The state hook runs before the host is built, so the sources see this data from their
        // first read.
        state?.Invoke(Home);

        typeof(FeatureToggles).GetField("_accessibilityUnlocked", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        FeatureToggles.ResetEnabledFeatures(new RegistryDataStore());
        HostHelper.Initialize((context, services) => SourceModelManager.AddServicesToHost(context, services, true));
        if (start)
        {
            Manager = SourceModelManager.CreateAndStart();
            // The first publish: lid position, app list and volume.
            StandInFolder.WaitFor(() => XuCommands().Count >= 3, 15000);
        }
    }

    public StandInFolder Home { get; }
    /// <summary>
    /// Stays null when start is false.
    /// </summary>
    public SourceModelManager? Manager { get; }

    /// <summary>
    /// Uses the global host; GetRequiredService throws if T is not registered.
    /// </summary>
    public static T Service<T>() where T : notnull => HostHelper.AppHost.Services.GetRequiredService<T>();

    /// <summary>
    /// Both sessions carry this test process's pid, so Teams is this process. bool.ToString gives
    /// "True", which JSON needs in lower case.
    /// </summary>
    public static string EndpointsJson(double volume, string sessionState, bool mute) => $$"""
        { "endpoints": [
          { "id": "{{Speakers}}", "name": "Speakers (Brinovel Audio)", "flow": "Render", "state": "Active", "formFactor": "Speakers",
            "interfaceKey": "SDCA#MAN_01FA&FUNC_4243#1", "volume": {{volume}}, "mute": {{mute.ToString().ToLowerInvariant()}},
            "default": ["Console", "Multimedia"],
            "sessions": [ { "id": "{teams-r}", "pid": {{Environment.ProcessId}}, "exe": "Teams.exe", "state": "{{sessionState}}" } ] },
          { "id": "{{Mic}}", "name": "Microphone (Realtek Audio)", "flow": "Capture", "state": "Active", "formFactor": "Microphone",
            "interfaceKey": "HDAUDIO#FUNC_01&VEN_10EC#3", "default": ["Console", "Multimedia", "Communications"],
            "sessions": [ { "id": "{teams-c}", "pid": {{Environment.ProcessId}}, "exe": "Teams.exe", "state": "{{sessionState}}" } ] } ] }
        """;

    /// <summary>The endpoints with Brinovel headphones (form factor Headphones) in front.</summary>
    public static string EndpointsWithHeadphones() => EndpointsJson(0.5, "Active", false).Replace("""{ "endpoints": [""", $$"""
        { "endpoints": [ { "id": "{{Headphones}}", "name": "Headphones (Brinovel Audio)", "flow": "Render", "state": "Active",
          "formFactor": "Headphones", "interfaceKey": "SDCA#MAN_01FA&FUNC_4243#2", "volume": 1.0, "sessions": [] },
        """);

    /// <summary>The XU commands the speakers' control module received, one hex line each.</summary>
    public List<string> XuCommands() =>
        File.Exists(Home.PathOf(XuLog)) ? Home.Read(XuLog).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() : [];

    /// <summary>The last SetLidPosition (opcode 4) payload, as the Contortion number.</summary>
    public int? LastLidPosition() =>
        XuCommands().LastOrDefault(c => c.StartsWith("04000000")) is { } c ? Convert.ToInt32(c.Substring(8, 2), 16) : null;

    public void Dispose()
    {
        // The manager is disposed before its folder is deleted.
        Manager?.Dispose();
        Home.Dispose();
    }
}
