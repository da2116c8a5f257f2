using ElraBex.Helper;
using ElraBex.Interfaces;
using ElraBex.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using TelbeRia.Enums;
using TelbeRia.Interfaces;
using TelbeRia.Models;

namespace TelbeRia.Helper;

/// <summary>
/// Tunings and the Telvevex blocker live under the endpoint's FxProperties key. A tuning is a
/// string array value "{tuning context},{FxType}_{mode}" holding the left and right tuning files and
/// their versions: in the FxProperties key itself (MMDev) or in its "{tuning context}\Default" or
/// (volatile) "{tuning context}\Volatile" subkey. The blocker value is 1 while effects are disabled
/// (publishing skips writing), 0 once they are enabled again (the next publish rewrites and resets
/// it), and absent otherwise.
/// </summary>
public static class ApoHelper
{
    public enum TuningsLocation
    {
        Default,
        Volatile,
        MMDev
    }

    private const string MMDEVICES_AUDIO_REG_KEY = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio";
    private const string TUNING_CONTEXT = "{22DEE710-9FBD-45D7-A10B-98E24BACF4F6}";
    private const string TELVEVEX_BLOCKER_VALUE_NAME = TUNING_CONTEXT + ",TelvevexBlocked";

    private static IDataStore DataStore => HostHelper.AppHost.Services.GetRequiredService<IDataStore>();

    public static string GetDeviceFxPropertiesKeyName(DataFlow flow, string deviceGuid) =>
        $"{MMDEVICES_AUDIO_REG_KEY}\\{(flow == DataFlow.Capture ? "Capture" : "Render")}\\{deviceGuid}\\FxProperties";

    private static string GetFxPropertiesKeyName(IDevice device) =>
        GetDeviceFxPropertiesKeyName(device.Flow, DeviceHelper.GuidFromId(device.Id));

    private static IDataStoreEntry OpenTuningsKey(IDevice device, TuningsLocation location) => location switch
    {
        TuningsLocation.MMDev => DataStore.OpenKey(GetFxPropertiesKeyName(device), true)
                                 ?? throw new InvalidOperationException($"No FxProperties key for {device.FriendlyName}"),
        TuningsLocation.Volatile => DataStore.CreateKey(GetFxPropertiesKeyName(device), $"{TUNING_CONTEXT}\\Volatile", true, RegistryOptions.Volatile),
        _ => DataStore.CreateKey(GetFxPropertiesKeyName(device), $"{TUNING_CONTEXT}\\Default", true)
    };

    private static IEnumerable<string> AllTuningValueNames =>
        from fx in Enum.GetValues<FxType>() from mode in Enum.GetValues<AudioSignalProcessingMode>() select GetTuningValueName(fx, mode);

    public static string GetTuningValueName(FxType fxType, AudioSignalProcessingMode mode) => $"{TUNING_CONTEXT},{fxType}_{mode}";

    /// <summary>
    /// A valid tuning is written as [left file, right file, left version, right version]; an
    /// invalid one (no channels) clears its slot.
    /// </summary>
    public static void WriteTuning(IDevice device, Tuning tuning, string directory, TuningsLocation location = TuningsLocation.Default)
    {
        using var key = OpenTuningsKey(device, location);
        var valueName = GetTuningValueName(tuning.FxType, tuning.AspMode);
        if (!tuning.IsValid)
        {
            key.DeleteValue(valueName, false);
            return;
        }

        key.SetValue(valueName, new[]
        {
            Path.Combine(directory, tuning.LeftChannel!.Id), Path.Combine(directory, tuning.RightChannel!.Id),
            tuning.LeftChannel.Version.ToString(), tuning.RightChannel.Version.ToString()
        });
        LogHelper.Logger.LogInformation("Tuning {Name} written to {Location} for {Device}", valueName, location, device.FriendlyName);
    }

    /// <summary>
    /// Deletes every tuning at the location; with cacheIds the deleted values are returned so
    /// RestoreTunings can put them back.
    /// </summary>
    public static Dictionary<string, string[]> DeleteTunings(IDevice device, TuningsLocation location, bool cacheIds = false)
    {
        var deleted = new Dictionary<string, string[]>();
        using var key = OpenTuningsKey(device, location);
        foreach (var valueName in AllTuningValueNames.Intersect(key.GetValueNames()))
        {
            if (cacheIds && key.GetValue(valueName) is string[] ids)
            {
                deleted[valueName] = ids;
            }
            key.DeleteValue(valueName, false);
        }

        return deleted;
    }

    public static void RestoreTunings(IDevice device, TuningsLocation location, Dictionary<string, string[]> tunings)
    {
        using var key = OpenTuningsKey(device, location);
        foreach (var (valueName, ids) in tunings)
        {
            key.SetValue(valueName, ids);
        }
    }

    public static void SetTelvevexBlocked(IDevice device, bool blocked)
    {
        using var key = OpenTuningsKey(device, TuningsLocation.MMDev);
        key.SetValue(TELVEVEX_BLOCKER_VALUE_NAME, blocked ? 1 : 0);
    }

    public static void ResetTelvevexBlocker(IDevice device)
    {
        using var key = DataStore.OpenKey(GetFxPropertiesKeyName(device), true);
        key?.DeleteValue(TELVEVEX_BLOCKER_VALUE_NAME, false);
    }

    public static ExecuteAction GetPublishAction(IDevice device)
    {
        using var key = DataStore.OpenKey(GetFxPropertiesKeyName(device));
        return key?.GetValue(TELVEVEX_BLOCKER_VALUE_NAME) switch
        {
            null => ExecuteAction.Write,
            0 => ExecuteAction.WriteButClearBlockersFirst,
            _ => ExecuteAction.SkipWriting
        };
    }

    /// <summary>
    /// Raises ValueChanged whenever the blocker value changes; throws when the device has no
    /// FxProperties key.
    /// </summary>
    public static IDataStoreWatcher CreateTelvevexBlockerWatcher(IDevice device)
    {
        using var key = DataStore.OpenKey(GetFxPropertiesKeyName(device))
                        ?? throw new InvalidOperationException($"No FxProperties key for {device.FriendlyName}");
        return key.CreateWatcher(TELVEVEX_BLOCKER_VALUE_NAME);
    }
}
