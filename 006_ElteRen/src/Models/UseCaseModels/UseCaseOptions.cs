/*
 * Finds the use-case set for one audio device and picks the use case that fits the current
 * conditions. TraverseForUseCases tries, in order, an INI path from a feature toggle (one file or
 * a directory of them), an INI path stored in the device's registry FX properties, the built-in
 * fake profiles and finally an empty set, then removes use cases the caller's filter rejects. Each
 * INI section becomes a UseCase, and only those listing the device's form factor are kept.
 * GetFirstMatch then returns the first use case whose conditions all hold, falling back to the
 * last candidate for that form factor.
 */
using ElteRen.Helper;
using ElteRen.Models.Fakes;
using ElraBex.Helper;
using ElraBex.Models;
using TelbeRia.Helper;
using TelbeRia.Interfaces;
using IniParser;
using IniParser.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using System.Security.AccessControl;
using Windows.Devices.Sensors;
using StringHelper = ElraBex.Helper.StringHelper;

namespace ElteRen.Models.UseCaseModels;

public class UseCaseOptions
{
    private const string TEMP_DIR = @"c:\temp\";
    public const string INI_EXTENSION = ".ini";

    private const string ENHANCE_APO_TUNING_CONTEXT = @"{22DEE710-9FBD-45D7-A10B-98E24BACF4F6}";
    /// <summary>
    /// Registry value name holding the use-case INI path: the tuning context string followed by
    /// ",99999999".
    /// </summary>
    private const string USE_CASE_INI_VALUE_NAME = ENHANCE_APO_TUNING_CONTEXT + @",99999999";

    public string Source { get; }

    public List<UseCase> UseCases { get; }

    /// <summary>
    /// One file hash per INI read; the parameterless constructor leaves it empty.
    /// </summary>
    public List<string> UseCaseHashes { get; } = [];

    /// <summary>
    /// A zero-count list is only logged as a warning; the object is still built.
    /// </summary>
    private UseCaseOptions(List<UseCase> useCases, string source, List<string> useCaseHashes)
    {
        if (useCases.Count == 0)
        {
            LogHelper.Logger.LogWarning("No useCases found for source {s}", source);
        }

        UseCases = useCases;
        Source = source;
        UseCaseHashes = useCaseHashes;
    }

    /// <summary>
    /// Used by Empty(): no use cases, no hashes, and Source left null.
    /// </summary>
    private UseCaseOptions()
    {
        UseCases = [];
    }

    public override string ToString() 
    {
        var nl = Environment.NewLine;
        return StringHelper.Join(UseCases.Select(uc => uc.ToString()), nl + "--------" + nl);
    }

    public UseCase? GetFirstMatch(IDevice device, List<VoipAppModel> voipAppModels,
        Contortion contortion, SimpleOrientation orientation, DisplayOrientation displayOrientation, int? volume)
    {
        // Candidates are the use cases listing the device's form factor, in list order.
        var matchingUseCases = UseCases.Where(uc => uc.Endpoints.Contains(device.FormFactor)).ToArray();

        if (matchingUseCases.Length == 0)
        {
            LogHelper.Logger.LogError("No use-cases available for device {device}", device.GetDeviceInfoString());
            return null;
        }

        // Every empty condition list matches anything. If no candidate matches, the last one is
        // returned, so the result is null only when no use case lists the form factor. Example:
        // candidates A with Contortions [X] and B with no conditions; for contortion Y, A fails
        // and B is returned.
        return matchingUseCases.FirstOrDefault(useCase =>
        {
            return IsConditionMatch(useCase.Endpoints, device.FormFactor) 
                && IsConditionMatch(useCase.Contortions, contortion)
                && IsConditionMatch(useCase.Orientations, orientation) 
                && IsConditionMatch(useCase.DisplayOrientations, displayOrientation)
                && IsConditionGreaterThan(useCase.MinVolume, volume) 
                && IsAppOrProcessMatch(device.Id, voipAppModels, useCase);
        }, matchingUseCases[^1]);
    }

    private static bool IsConditionGreaterThan(List<int> conditionsList, int? currentState)
    {
        // Entries act as minimums: the check passes if any entry is at or below the volume. With
        // [50], volume 40 fails and 60 passes; a null volume fails unless the list is empty.
        return conditionsList.Count == 0 || conditionsList.Any(condition =>
            currentState is not null && condition.CompareTo(currentState.Value) <= 0);
    }

    private static bool IsConditionMatch<T>(ICollection<T> conditionsList, T currentState)
    {
        return conditionsList.Count == 0 || conditionsList.Contains(currentState);
    }

    private static bool IsAppOrProcessMatch(
        string deviceId,
        List<VoipAppModel> voipAppModels,
        UseCase useCase
        )
    {
        var apps = useCase.Apps;
        var processes = useCase.Processes;
        // With no app or process rule, any VoIP state matches.
        if (apps.Count == 0 && processes.Count == 0)
        {
            return true;
        }

        return voipAppModels.Exists(voipAppModel =>
        {
            var exeName = voipAppModel.ExeName;

            // When apps are listed, processes are ignored and the exe is mapped to an app name;
            // otherwise the exe name itself is compared with the processes. Both comparisons
            // ignore case.
            bool matchPredicate = apps.Count > 0
                ? VoipAppsHelper.ExeToAppName(exeName) is { } appName && apps.Contains(appName, StringComparer.InvariantCultureIgnoreCase)
                : processes.Contains(exeName, StringComparer.InvariantCultureIgnoreCase);

            // The app must also list this device among its playback devices.
            return matchPredicate && voipAppModel.PlaybackDevices.Contains(deviceId);
        });
    }

    private static UseCaseOptions? FromSingleIniOrDirectoryOfInis(string path, EndpointFormFactor formFactor, string ssidex)
    {
        var expandedPath = XuHelper.ApplySsidExIfPresent(path, ssidex);
        // The extension check is an ordinal comparison with ".ini". If the file yields no use
        // cases, the directory branch is tried next.
        if (File.Exists(expandedPath) && Path.GetExtension(expandedPath).Equals(INI_EXTENSION))
        {
            var useCaseOptions = FromIni(expandedPath, formFactor);
            if (useCaseOptions is not null)
            {
                return useCaseOptions;
            }
        }
        
        // The directory is searched by the unexpanded path, and only when no ssidex is given.
        if (!Directory.Exists(path) || !string.IsNullOrEmpty(ssidex))
        {
            return null;
        }

        var files = Directory.GetFiles(path, $"*{INI_EXTENSION}");
        if (files.Length == 0)
        {
            return null;
        }
        // Files that fail or have no matching use cases are dropped; the rest merge in the order
        // Directory.GetFiles returns them, which decides which use case GetFirstMatch meets first.
        var optionsList = files.Select(s => FromIni(s, formFactor)).OfType<UseCaseOptions>().ToList();
        return optionsList.Count != 0 
            ? Merge(optionsList) 
            : null;
    }

    private static UseCaseOptions? FromRegistry(string deviceId, EndpointFormFactor formFactor, string ssidex)
    {
        var deviceGuid = DeviceHelper.GuidFromId(deviceId);
        // Looks in HKLM under the render-flow FX properties key for this device's GUID, opened for
        // reading values only.
        var keyPath = ApoHelper.GetDeviceFxPropertiesKeyName(
            DataFlow.Render, deviceGuid);
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues);
        if (key == null)
        {
            LogHelper.Logger.LogInformation("Use case INI cannot be read for device {device} at the registry key: {key}", deviceId, keyPath);
            return null;
        }

        var ini = key.GetValue(USE_CASE_INI_VALUE_NAME);
        // A missing or non-string value falls back to the same value name under the tuning
        // context's Default subkey.
        if (ini is not string)
        {
            using RegistryKey? defaultKey = key.OpenSubKey(ENHANCE_APO_TUNING_CONTEXT + @"\Default");
            ini = defaultKey?.GetValue(USE_CASE_INI_VALUE_NAME);
            if (ini is not string)
            {
                LogHelper.Logger.LogInformation("Use case INI registry data not found for {device}", deviceId);
                return null;
            }
        }

        // The stored path gets the same ssidex expansion as the toggle path.
        var filePath = XuHelper.ApplySsidExIfPresent((string)ini, ssidex);
        return UseCaseOptions.FromIni(filePath, formFactor);
    }
    
    private static UseCaseOptions? FromIni(string? file, EndpointFormFactor formFactor)
    {
        if (file is null)
        {
            return null;
        }

        try
        {
            var parser = new FileIniDataParser();
            var sections = parser.ReadFile(file).Sections;
            // Every section becomes a UseCase; those not listing this form factor are dropped
            // before the count check.
            var useCasesList = sections.Select(section => UseCase.FromIniSection(section, file))
                .Where(useCase => useCase.Endpoints.Contains(formFactor))
                .ToList();

            if (useCasesList.Count < 1)
            {
                return null;
            }
               
            var source = $"File: {file}";
            // The file's hash becomes the single entry in UseCaseHashes.
            var options = new UseCaseOptions(useCasesList, source, new List<string>(1) { FileHelper.GetFileHash(file) });
            var nl = Environment.NewLine;
            LogHelper.Logger.LogInformation("Using use-cases from INI file {File}:{nl}{nl}{ucs}", file, nl, nl, options.ToString());
            return options;
        }
        catch (Exception exception)
        {
            // Any read, parse or hashing error gives null, so the caller moves on to its next
            // source.
            LogHelper.Logger.LogWarning("Error reading Use Case INI file found at {path}: {exception}", file, exception.Message);
            return null;
        }
    }

    private static UseCaseOptions Merge(IReadOnlyCollection<UseCaseOptions> optionsList)
    {
        var useCases = new List<UseCase>();
        var sources = new List<string>();
        var hashes = new List<string>();
        foreach (var options in optionsList)
        {
            // Use cases keep the order of optionsList; null or empty sources are left out of the
            // joined Source.
            useCases.AddRange(options.UseCases);
            if (!string.IsNullOrEmpty(options.Source))
            {
                sources.Add(options.Source);
            }
            hashes.AddRange(options.UseCaseHashes);
        }

        return new UseCaseOptions(useCases, StringHelper.Join(sources, Environment.NewLine), hashes);
    }

    private static UseCaseOptions Empty()
    {
        LogHelper.Logger.LogInformation("No use-case options could be found");
        return new UseCaseOptions();
    }

    public static UseCaseOptions TraverseForUseCases(IDevice device, Func<UseCase, bool> includeFilter, string ssidex)
    {
        var id = device.Id;
        var endpoint = device.FormFactor;
        // The first non-null source wins; Empty() always returns an object, so result is never
        // null.
        var result = FromSingleIniOrDirectoryOfInis(FeatureToggles.GetUseCaseIniPath(device.FriendlyName, true), endpoint, ssidex)
                     ?? FromRegistry(id, endpoint, ssidex)
                     ?? FromFake(device)
                     ?? Empty()
                     ;

        // Filtering runs after a source is chosen: if it removes every use case, later sources are
        // not tried.
        result.UseCases.RemoveAll(uc => !includeFilter.Invoke(uc));
        return result;
    }

    private static UseCaseOptions? FromFake(IDevice device)
    {
        // Fake profiles are offered only when accessibility is unlocked and the device is a
        // pretend device; unlike INI sources they are not filtered by form factor here.
        if (!FeatureToggles.AccessibilityUnlocked || !device.BrinovelDeviceData.IsPretendBrinovelDevice)
        {
            return null;
        }

        // ToList copies the shared static list, so the RemoveAll in TraverseForUseCases leaves
        // FakePsapUseCases.UseCases intact.
        return new UseCaseOptions(FakePsapUseCases.UseCases.ToList(), nameof(FakePsapUseCases), new List<string>(1) { "" });
    }
}
