/*
 * Builds, for one audio device, the list of effect slots in its FX property store that hold APO
 * entries, each with its available APOs, their class names and their processing modes. The
 * constructor must run in order: sibling driver paths are gathered first because class-name
 * lookups fall back to them, and the Brinovel check reads the slot list built after that. Building
 * the list also merges each slot's APOs into an app-owned per-device key, so APOs seen before
 * still show up as disabled choices. Toggling an ApoInfo writes the slot's enabled APOs back to
 * the property store. Disabling effects on a Brinovel device purges its tunings and caches their
 * ids for a later restore.
 */
using ElraBex.Helper;
using ElraBex.Interfaces;
using TelbeRia.Events;
using TelbeRia.Helper;
using TelbeRia.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelbeRia.Models;

public class DeviceApos
{
    // Note that these don't necessarily map to their effect type, but Windows
    // will load them in these slots:
    //      pFxPropertyStore->SetValue(PKEY_FX_LocalFxCLSID, value.pwszVal);
    //      pFxPropertyStore->SetValue(PKEY_FX_GlobalFxCLSID, value.pwszVal);
    //      pFxPropertyStore->SetValue(PKEY_FX_StreamEffectCLSID, value.pwszVal);
    //      pFxPropertyStore->SetValue(PKEY_FX_ModeEffectCLSID, value.pwszVal);
    //      pFxPropertyStore->SetValue(PKEY_FX_EndpointEffectCLSID, value.pwszVal);
    //      pFxPropertyStore->SetValue(PKEY_FX_KeywordDetector_StreamEffectCLSID, value.pwszVal);
    //      pFxPropertyStore->SetValue(PKEY_FX_KeywordDetector_ModeEffectCLSID, value.pwszVal);
    //      pFxPropertyStore->SetValue(PKEY_FX_KeywordDetector_EndpointEffectCLSID, value.pwszVal);
    //      pFxPropertyStore->SetValue(PKEY_FX_SecureOffload_StreamEffectCLSID, value.pwszVal);
    //      pFxPropertyStore->SetValue(PKEY_FX_SecureOffload_ModeEffectCLSID, value.pwszVal);

    private const string FX_PROCESSING_MODE_GUID = "{d3993a3f-99c2-4402-b5ec-a92a0367664b}";
    /// <summary>
    /// Slot values are named "{guid},{id}" from this constant and a slot id (see
    /// GetApoRegistryValueName).
    /// </summary>
    private const string FX_APO_CLSID_GUID       = "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d}";

    /// <summary>
    /// Matched against APO guids ignoring case in CheckForBrinovelApo.
    /// </summary>
    private static readonly List<string> BRINOVEL_APO_GUIDS =
        [
            "{FA303F1C-D02D-4222-8A4B-AADDBEB87BD2}",
            "{8943D1D4-82EB-4AE0-8367-FA670A05A022}"
        ];

    public enum ProcessingModes
    {
        Default = 0,
        Speech,
        Communication,
        Media,
        Movie,
        Notification,
        Raw
    }

    public const string HKLM_CLSID_REG_KEY = "SOFTWARE\\Classes\\CLSID";

    // disables FX from running
    private const string DISABLED_FX_REG_KEY = "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5";
    /// <summary>
    /// Per-device app key, suffixed with the device guid, holding the union of every APO ever seen
    /// for each slot value name.
    /// </summary>
    private const string HKLM_CLAPOD_APOS_REG_KEY = $"SOFTWARE\\MitaRix\\Clapod\\DeviceApos";

    /// <summary>
    /// The initializer calls CreateAllFxDetails per instance, so each instance gets its own
    /// FxDetails objects and clearing their APO lists affects no other instance.
    /// </summary>
    private List<FxDetails> AllFxDetails { get; } = CreateAllFxDetails();
    private IDevice ApoDevice { get; }

    // Fallback for win10 that doesn't set apo-specific processing modes
    private static Dictionary<int, int> FallbackFx { get; } =
        new()
        {
            { 13, 5 },
            { 14, 6 },
            { 15, 7 },
            { 16, 8 },
            { 17, 9 },
            { 18, 10 },
            { 19, 11 },
            { 20, 12 }
        };

    /// <summary>
    /// Lookups ignore case, so upper- and lower-case guid strings map to the same mode.
    /// </summary>
    public static IReadOnlyDictionary<string, ProcessingModes> ProcessingModeGuidToEnumMap { get; } =
        new Dictionary<string, ProcessingModes>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "{C18E2F7E-933D-4965-B7D1-1EEF228D2AF3}", ProcessingModes.Default },
            { "{FC1CFC9B-B9D6-4CFA-B5E0-4BB2166878B2}", ProcessingModes.Speech },
            { "{98951333-B9CD-48B1-A0A3-FF40682D73F7}", ProcessingModes.Communication },
            { "{4780004E-7133-41D8-8C74-660DADD2C0EE}", ProcessingModes.Media },
            { "{B26FEB0D-EC94-477C-9494-D1AB8E753F6E}", ProcessingModes.Movie },
            { "{9CF2A70B-F377-403B-BD6B-360863E0355C}", ProcessingModes.Notification },
            { "{9E90EA20-B493-4FD1-A1A8-7E1361A956CF}", ProcessingModes.Raw },
        };

    /// <summary>
    /// Assigned once in the constructor; holds only slots whose APO value exists as a string or
    /// string array.
    /// </summary>
    public List<FxDetails> SupportedFxDetails { get; }

    public bool IsFxDisabled
    {
        // A missing key or missing value reads as 0, meaning effects are enabled.
        get
        {
            using var key = GetDeviceFxPropertiesKey();
            return (int)(key?.GetValue(DISABLED_FX_REG_KEY) ?? 0) != 0;
        }

        set
        {
            // Returning early keeps a repeated set from running the purge or restore again, which
            // would replace or clear the cached tuning ids.
            if (IsFxDisabled == value)
                return;

            using (var key = GetDeviceFxPropertiesKey())
            {
                key?.SetValue(DISABLED_FX_REG_KEY, value ? 1 : 0);
                // Tunings are still purged or restored when the key could not be opened and
                // nothing was written.
                if (HasBrinovelApo)
                    UpdateTuningsInRegistry(value is false);
            }
        }
    }

    private bool HasBrinovelApo { get; }

    /// <summary>
    /// True when the device carries a Brinovel APO and its effects are not disabled.
    /// </summary>
    public static bool IsBrinovelApoEnabled(IDevice device)
    {
        // Each call builds a full instance, which reads the store and also writes the app-data key
        // through UpdateAvailableApos.
        var deviceApos = new DeviceApos(device);
        return deviceApos.HasBrinovelApo && !deviceApos.IsFxDisabled;
    }
    /// <summary>
    /// Filled by PopulateAltApoPaths before SupportedFxDetails is built; GetApoClassName searches
    /// these paths in insertion order.
    /// </summary>
    private List<string> AltApoNameRegKeyPaths { get; } = new();

    /// <summary>
    /// Resolved from the host's services when the object is created, so the app host must be built
    /// first.
    /// </summary>
    private readonly IDataStore _dataStore = HostHelper.AppHost.Services.GetRequiredService<IDataStore>();
    /// <summary>
    /// Ids returned by DeleteTunings when effects are disabled, handed back to RestoreTunings on
    /// enable and then cleared; they live only as long as this instance.
    /// </summary>
    private Dictionary<string, string[]> _cachedVolatileTuningIds = new();
    private Dictionary<string, string[]> _cachedDefaultTuningIds = new();

    public DeviceApos(IDevice device)
    {
        ApoDevice = device;
        PopulateAltApoPaths(device);

        SupportedFxDetails = GetSupportedFxDetails();

        // Must follow GetSupportedFxDetails, because the check scans SupportedFxDetails.
        HasBrinovelApo = CheckForBrinovelApo();
    }

    private bool CheckForBrinovelApo()
    {
        // A device flagged both as pretend Brinovel and as Brinovel codec counts as Brinovel even
        // without a matching APO guid.
        if (ApoDevice.BrinovelDeviceData is { IsPretendBrinovelDevice: true, IsBrinovelCodec: true })
            return true;

        // True when any supported slot has any APO whose guid is in BRINOVEL_APO_GUIDS.
        return SupportedFxDetails
            .Select(static fxDetail => fxDetail.AvailableApos
                .Exists(apo => BRINOVEL_APO_GUIDS.Contains(apo.Guid, StringComparer.InvariantCultureIgnoreCase)))
            .Any(static hasBrinovelApo => hasBrinovelApo);
    }

    /// <summary>
    /// The siblings property is a NUL-separated list of device instance paths; each one with a
    /// string Driver value under its Enum key yields a Class\{Driver}\Classes\CLSID path for
    /// class-name lookups.
    /// </summary>
    private void PopulateAltApoPaths(IDevice device)
    {
        string? siblings = null;
        // A failed lookup is only logged and leaves siblings null, so no alternate paths are
        // added.
        try
        {
            using var setupApiHelper = SetupApiHelper.FindBy(SetupApiHelper.PropertyKeyType.FriendlyName, device.FriendlyName);
            siblings = setupApiHelper?.GetDeviceStringProperty(SetupApiHelper.PropertyKeyType.Siblings);
        }
        catch (Exception)
        {
            LogHelper.Logger.LogInformation("Unable to retrieve siblings for {dev}", device.FriendlyName);
        }

        if (siblings is null)
            return;

        foreach (var sibling in siblings.Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            var          path = $"SYSTEM\\CurrentControlSet\\Enum\\{sibling}";
            using var    deviceKey = _dataStore.OpenKey(path, false);
            const string driverKeyName = "Driver";

            if (deviceKey?.GetValue(driverKeyName) is not string driverKey)
                continue;

            AltApoNameRegKeyPaths.Add($"System\\CurrentControlSet\\Control\\Class\\{driverKey}\\Classes\\CLSID");
        }
    }

    /// <summary>
    /// Key name is derived from the device flow and the guid taken from its id; the caller disposes
    /// the returned entry.
    /// </summary>
    private IDataStoreEntry? GetDeviceFxPropertiesKey()
    {
        var keyName = ApoHelper.GetDeviceFxPropertiesKeyName(ApoDevice.Flow, DeviceHelper.GuidFromId(ApoDevice.Id));
        return _dataStore.OpenKey(keyName, true);
    }

    /// <summary>
    /// Walks the 18 slots in AllFxDetails order; a slot whose value is an empty string still counts
    /// as supported, with no enabled APOs.
    /// </summary>
    private List<FxDetails> GetSupportedFxDetails()
    {
        using var key           = GetDeviceFxPropertiesKey();
        var       supportedFxs  = new List<FxDetails>();
        if (key is null)
            return supportedFxs;

        foreach (var fxDetail in AllFxDetails)
        {
            var apoValueName = GetApoRegistryValueName(fxDetail.Id);

            if ((GetEnabledApos(key, apoValueName) is not {} enabledApos))
                continue;

            // Ensures the slot lists only the APOs found in this pass.
            fxDetail.AvailableApos.Clear();

            foreach (var apoGuid in UpdateAvailableApos(apoValueName, enabledApos))
            {
                // Only guids now present in the property store are marked enabled; guids known
                // only from the app-data history appear disabled.
                var apo = new ApoInfo(
                    apoGuid,
                    GetApoClassName(apoGuid),
                    enabledApos.Contains(apoGuid));
                // Subscribing lets a later toggle of this APO write the slot back through
                // OnApoInfoChanged.
                apo.OnApoInfoChanged += OnApoInfoChanged;
                fxDetail.AvailableApos.Add(apo);
            }

            PopulateProcessingModes(
                key,
                fxDetail,
                fxDetail.Id);

            supportedFxs.Add(fxDetail);
        }

        return supportedFxs;
    }

    /// <summary>
    /// Example: stored [A,B] and enabled [B,C] give [A,B,C], which is written back and returned.
    /// With no stored array, the enabled list is stored unchanged.
    /// </summary>
    private List<string> UpdateAvailableApos(string apoValueName, List<string> enabledApos)
    {
        var appDataPath = $"{HKLM_CLAPOD_APOS_REG_KEY}\\{DeviceHelper.GuidFromId(ApoDevice.Id)}";
        using var deviceKey = _dataStore.CreateKey(appDataPath, true);
        
        if (deviceKey.GetValue(apoValueName) is string[] existingAppDataApos)
        {
            var apoAppData = existingAppDataApos.Union(enabledApos).ToList();
            // Drops empty entries so they never become APO choices.
            apoAppData.RemoveAll(string.IsNullOrEmpty);
            deviceKey.SetValue(apoValueName, apoAppData.ToArray());
            return apoAppData;
        }

        deviceKey.SetValue(apoValueName, enabledApos.ToArray());
        return enabledApos;
    }

    /// <summary>
    /// When a slot has no mode value, FallbackFx redirects the lookup: composite slot 13 with no
    /// modes takes slot 5's modes. Ids outside the map leave the modes unset.
    /// </summary>
    private static void PopulateProcessingModes(IDataStoreEntry key, FxDetails fxDetail, int id)
    {
        var procModeValueName = GetProcessingModeRegistryValueName(id);
        var processingModeOrModes = key.GetValue(procModeValueName);
        if (processingModeOrModes is string[] processingModes)
            fxDetail.ProcessingModes = [..processingModes];
        else if (processingModeOrModes is string processingMode)
            fxDetail.ProcessingModes = [processingMode];
        else if (FallbackFx.TryGetValue(id, out var newId))
            PopulateProcessingModes(key, fxDetail, newId);
    }

    /// <summary>
    /// Reads the default value of the APO's CLSID key, then each alternate driver path in order,
    /// and returns "Unknown" when none has a name.
    /// </summary>
    private string GetApoClassName(string apoGuid)
    {
        using var key = _dataStore.OpenKey($"{HKLM_CLSID_REG_KEY}\\{apoGuid}", false);
        var className = key?.GetValue("") as string;
        if (className is null)
        {
            foreach (var altApoNameRegKeyPath in AltApoNameRegKeyPaths)
            {
                using var altKey = _dataStore.OpenKey($"{altApoNameRegKeyPath}\\{apoGuid}", false);
                className = altKey?.GetValue("") as string;
                if (className is not null)
                    break;
            }
        }

        return className ?? "Unknown";
    }

    private void OnApoInfoChanged(object? sender, ApoInfoEventArgs e)
    {
        var apoInfo = e.ApoInfo;

        // find out which FX is relevant
        var fxDetails = SupportedFxDetails.Find(fx => fx.AvailableApos.Contains(apoInfo));
        if (fxDetails is null)
        {
            LogHelper.Logger.LogError("Unable to find fxDetails for {apoInfo}", apoInfo.ClassName);
            return;
        }

        var enabledApoArray = fxDetails.AvailableApos.Where(static apo => apo.IsEnabled).Select(static apo => apo.Guid).ToList();

        using var key = GetDeviceFxPropertiesKey();
        // Composite slots store every enabled guid as an array. Other slots store only the first
        // enabled guid in list order, or an empty string when none is enabled, so enabling two
        // APOs there keeps just the first.
        if (fxDetails.IsComposite)
        {
            key?.SetValue(GetApoRegistryValueName(fxDetails.Id), enabledApoArray.ToArray());
        }
        else
        {
            key?.SetValue(GetApoRegistryValueName(fxDetails.Id), enabledApoArray.FirstOrDefault() ?? "");
        }
    }

    /// <summary>
    /// Example: id 5 gives FX_APO_CLSID_GUID followed by ",5".
    /// </summary>
    public static string GetApoRegistryValueName(int id) => $"{FX_APO_CLSID_GUID},{id}";
    public static string GetProcessingModeRegistryValueName(int id) => $"{FX_PROCESSING_MODE_GUID},{id}";

    /// <summary>
    /// Returns null when the value is missing or of another type, and the caller then skips the
    /// slot; an empty string gives an empty list.
    /// </summary>
    private static List<string>? GetEnabledApos(IDataStoreEntry key, string apoValueName)
    {
        var values = key.GetValue(apoValueName);
        List<string>? enabledApos = null;
        if (values is string[] valuesArr)
        {
            enabledApos = [..valuesArr];
        }
        else if (values is string valueStr)
        {
            enabledApos = string.IsNullOrEmpty(valueStr)
                        ? []
                        : [ valueStr ];
        }

        return enabledApos;
    }

    /// <summary>
    /// Ids 13–20 are the composite slots and match the keys of FallbackFx.
    /// </summary>
    private static List<FxDetails> CreateAllFxDetails() =>
        new()
        {
            new FxDetails(FxType.Lfx, "Legacy Local FX",   1,  false),
            new FxDetails(FxType.Gfx, "Legacy Global FX",  2,  false),
            new FxDetails(FxType.Sfx, "SFX",               5,  false),
            new FxDetails(FxType.Mfx, "MFX",               6,  false),
            new FxDetails(FxType.Efx, "EFX",               7,  false),
            new FxDetails(FxType.Sfx, "Keyword SFX",       8,  false),
            new FxDetails(FxType.Mfx, "Keyword MFX",       9,  false),
            new FxDetails(FxType.Efx, "Keyword EFX",       10, false),
            new FxDetails(FxType.Sfx, "Offload SFX",       11, false),
            new FxDetails(FxType.Mfx, "Offload MFX",       12, false),
            new FxDetails(FxType.Sfx, "Composite SFX",     13, true),
            new FxDetails(FxType.Mfx, "Composite MFX",     14, true),
            new FxDetails(FxType.Efx, "Composite EFX",     15, true),
            new FxDetails(FxType.Sfx, "Composite Keyword SFX", 16, true),
            new FxDetails(FxType.Mfx, "Composite Keyword MFX", 17, true),
            new FxDetails(FxType.Efx, "Composite Keyword EFX", 18, true),
            new FxDetails(FxType.Sfx, "Composite Offload SFX", 19, true),
            new FxDetails(FxType.Mfx, "Composite Offload MFX", 20, true),
        };

    /// <summary>
    /// Disabling deletes the volatile and default tunings and caches the returned ids. Enabling
    /// restores from those caches and then clears them, so this works only within the same instance
    /// that did the disable. The blocked flag is set to the opposite of isEnabled at the end.
    /// </summary>
    private void UpdateTuningsInRegistry(bool isEnabled)
    {
        if (isEnabled)
        {
            // restore tunings
            LogHelper.Logger.LogInformation("Restoring tunings due to enabling of device: {dev}", ApoDevice.FriendlyName);
            ApoHelper.RestoreTunings(ApoDevice, ApoHelper.TuningsLocation.Volatile, _cachedVolatileTuningIds);
            ApoHelper.RestoreTunings(ApoDevice, ApoHelper.TuningsLocation.Default,  _cachedDefaultTuningIds);
            _cachedVolatileTuningIds.Clear();
            _cachedDefaultTuningIds.Clear();
        }
        else
        {
            // purge tunings
            LogHelper.Logger.LogInformation("Purging tunings due to disabling of device: {dev}", ApoDevice.FriendlyName);
            _cachedVolatileTuningIds =
                ApoHelper.DeleteTunings(ApoDevice, ApoHelper.TuningsLocation.Volatile, true);
            _cachedDefaultTuningIds =
                ApoHelper.DeleteTunings(ApoDevice, ApoHelper.TuningsLocation.Default, true);
        }

        ApoHelper.SetTelvevexBlocked(ApoDevice, isEnabled is false);
    }
}
