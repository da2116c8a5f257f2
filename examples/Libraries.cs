// A caller of 004 ElraBex and 005 TelbeRia. From the repository root: dotnet run examples/Libraries.cs
// Off Windows the stand-ins of stubs/ answer from the state written below to a new STANDIN_HOME.
#:project ../005_TelbeRia/TelbeRia.csproj
#:property TargetFramework=$(ModernTargetFramework)
using ElraBex.Events;
using ElraBex.Helper;
using ElraBex.Interfaces;
using ElraBex.JackRetask;
using ElraBex.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelbeRia.Helper;
using TelbeRia.Models;

// Brinovel speakers (Cohen codec; the interface class JackRetaskComm looks for, and a jack retasking module
// in the file named by the sanitized device id) and a Realtek microphone. Local app data goes there too.
var home = Directory.CreateTempSubdirectory("libraries-").FullName;
Console.WriteLine($"STANDIN_HOME: {home}");
Environment.SetEnvironmentVariable("STANDIN_HOME", home);
Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
Directory.CreateDirectory(Path.Combine(home, "audio", "modules"));
File.WriteAllText(Path.Combine(home, "audio", "endpoints.json"), """
    { "endpoints": [
      { "id": "{0.0.0.00000000}.{6b9b2b52-0000-4000-8000-000000000001}", "name": "Speakers (Brinovel Audio)", "flow": "Render",
        "state": "Active", "formFactor": "Speakers", "interfaceKey": "{2}.\\\\?\\sdca#man_01fa&func_4243#speaker",
        "interfaceClasses": ["{37619B5B-7F6A-40F3-873A-A7776D7217AA}"] },
      { "id": "{0.0.1.00000000}.{6b9b2b52-0000-4000-8000-000000000002}", "name": "Microphone (Realtek Audio)", "flow": "Capture",
        "state": "Active", "formFactor": "Microphone", "interfaceKey": "HDAUDIO#FUNC_01&VEN_10EC#3" } ] }
    """);
File.WriteAllText(Path.Combine(home, "audio", "modules", "_0.0.0.00000000_._6b9b2b52-0000-4000-8000-000000000001_.json"), """
    { "modules": [ { "classId": "{CF38F1CC-9147-4237-AFB3-F1DD00C26BBC}", "instanceId": 1111688704 } ], "jackType": 1, "supportedJackTypes": 14 }
    """);

// The caller's part: a host with a data store before any other call.
HostHelper.Initialize((_, services) => services
    .AddSingleton<IDataStore, RegistryDataStore>()
    .AddLogging(builder => builder.SetMinimumLevel(LogLevel.Warning)));

LocalSettingsService Settings() => new(new FileService(), Options.Create(new LocalSettingsOptions { LocalSettingsFile = "Psap.json" }));
var notifier = new SavingNotifier(Settings());
var profiles = notifier.Manager = new EqProfileManager(notifier);
profiles.AddProfile(new EqProfile { Name = "Music" });
profiles.AddProfile(new EqProfile { Name = "Voice" });
profiles.SetActive("Voice");
profiles.RenameProfile("Voice", "Calls");
try
{
    profiles.SetActive("Movies");
}
catch (InvalidOperationException ex)
{
    Console.WriteLine($"SetActive(\"Movies\") rejected: {ex.Message}");
}
var saved = Settings();
Console.WriteLine($"Read back from {LocalSettingsService.GetLocalAppDataPath()}/Psap.json: profiles " +
    $"{string.Join(", ", saved.ReadSettings<List<EqProfile>>("Profiles")!.Select(p => p.Name))}, active {saved.ReadSettings<string>("ActiveProfile")}");

var jack = new JackRetaskComm();
Console.WriteLine($"Jack retasking available: {jack.IsAvailable}, type: {await jack.GetJackTypeAsync()}, supported: {await jack.GetSupportedJackTypesBitmapAsync()}");
await jack.SetJackTypeAsync(eAudioJackType.LineOut);
Console.WriteLine($"Jack type after SetJackTypeAsync(LineOut): {await jack.GetJackTypeAsync()}");

using var enumerator = new CLMMDeviceEnumerator();
using var devices = new DeviceManager<ApoDevice>(enumerator, new AudioDeviceNotificationClient(enumerator));
foreach (var device in devices.GetAllDevices())
{
    Console.WriteLine($"{device.Flow} {device.FriendlyName}: {device.BrinovelDeviceData.Model}");
}

/// <summary>The caller's notifier: prints each change and saves the profiles and the active name.</summary>
sealed class SavingNotifier(ILocalSettingsService settings) : INotifyPsapChanges
{
    public EqProfileManager? Manager { get; set; }

    public void Notify(PsapStateChangedEventArgs args)
    {
        Console.WriteLine($"{args.ChangeType}: {args.Profile?.Name}");
        settings.SaveSettings("Profiles", Manager!.Profiles);
        settings.SaveSettings("ActiveProfile", Manager.ActiveProfile?.Name);
    }
}
