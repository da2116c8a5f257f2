/*
 * Loads named settings from a registry key under the current user into an in-memory map keyed by
 * the Feature enum, when the class is first used, and answers queries from that map. Values are
 * kept as strings; callers read them as booleans, integers, integer lists, per-device lookups or
 * enum values, and can ask for a fresh read of one value from the store. Writes go straight to the
 * store and don't update the map. ResetEnabledFeatures rebuilds the map from another IDataStore,
 * optionally seeding values into it first.
 */
using ElraBex.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElraBex.Helper;

public static class FeatureToggles
{
    /// <summary>
    /// Stored value names are matched to these member names by Enum.TryParse, so renaming a member
    /// stops its stored value from loading.
    /// </summary>
    public enum Feature
    {
        FakeCohen,
        FakeMicBoost,
        FakeSpeakerConfig,
        FakeEmptyFormat,
        LogLevel,
        EnableMuteUnmute,
        ExitOnWindowClose,
        FakeOrientation,
        FakeDisplayOrientation,
        FakeContortion,
        FakeVoipApps,

        SubscriberIpAddress,
        NotifyAngleChanges,
        SourceFromUdpPort,
        UseCaseIniPath,
        UseCaseIniPathPerDevice,
        AllAppsAreVoipApps,
        IgnoreUserSession,
        PretendBrinovelModels,
        PSAP,
        NumberOfPsapBands,
        Sandbox,
        PellaviaStartPage,
        DisableProfileSerialization,
        LetMePickMyMusic,
        ToneLevelStep,
        ToneLengthT1,
        ToneLengthT2,
        ToneLengthS1,
        ToneLengthS2,
        ToneLevelStart,
        Sensitivity,
        RETSPL,
        ExportPsap,
        UnlockCode,
        SecretClicks,
        FakeActivationKind,
        DisableAutoStart,
        PsapPersistTuning,
        SensoryPath,
        SensoryTargetCode,
        WmdrBinGenArgs,
        VteChunkSize,
        ConversationEndTimeoutMs,
        ConversationPromptSilenceMs,
        SkipWmdrRebuild,
        StartupHibernationSecs,
        CustomBehaviorsPath,
        CopilotSkipStopStreaming,
        SensoryWakewordPrefix,
        WaitInValidation
    }

    /// <summary>
    /// Cache of the string values found at load time; a feature is absent when the store had no
    /// value by that name.
    /// </summary>
    private static Dictionary<Feature, string> EnabledFeatures { get; } = [];

    private const string FEATURE_TOGGLE_REG_KEY = @"HKEY_CURRENT_USER\SOFTWARE\Brinovel Logic\PELLAVIA\FeatureToggles";
    /// <summary>
    /// The store key shared by reads, writes and watchers; when no key was obtained it stays null,
    /// forced reads then return null and writes do nothing.
    /// </summary>
    private static IDataStoreEntry _dataStoreEntry;
    /// <summary>
    /// Null until AccessibilityUnlocked is first read, then holds that result for the rest of the
    /// process; ResetEnabledFeatures doesn't clear it.
    /// </summary>
    private static bool? _accessibilityUnlocked;

    static FeatureToggles()
    {
        InitializeStaticFeatures();
    }

    /// <summary>
    /// Clears the map, then either creates the key and writes each seeded value into it or just
    /// opens the existing key, and finally reloads the map from the value names the key holds.
    /// Names that aren't Feature members are skipped, and a non-string value is stored as null.
    /// </summary>
    private static void InitializeStaticFeatures(IDataStore dataStore = null, Dictionary<Feature, string> enabledFeatures = null)
    {
        EnabledFeatures.Clear();

        dataStore ??= new RegistryDataStore();

        if (enabledFeatures != null)
        {
            _dataStoreEntry = dataStore.CreateKey(FEATURE_TOGGLE_REG_KEY, true);
            foreach (var (feature, value) in enabledFeatures)
            {
                _dataStoreEntry.SetValue(Enum.GetName(feature), value);
            }
        }
        else
        {
            _dataStoreEntry = dataStore.OpenKey(FEATURE_TOGGLE_REG_KEY, true);
        }
        
        // Without a key the map stays empty and every feature reads as off.
        if (_dataStoreEntry == null)
        {
            return;
        }

        var enabledFeatureNames = _dataStoreEntry.GetValueNames();
        foreach (var featureName in enabledFeatureNames)
        {
            if (Enum.TryParse(featureName, out Feature feature))
            {
                EnabledFeatures[feature] = _dataStoreEntry.GetValue(featureName) as string;
            }
        }
    }

    public static bool IsFeatureEnabled(Feature feature)
    {
        // Only a value that bool.TryParse reads as true counts, in any case; a missing value, "1"
        // or "yes" all read as off.
        return bool.TryParse(EnabledFeatures.GetValueOrDefault(feature), out var result) && result;
    }
    
    public static string GetValue(Feature feature, bool forceRegRead = false)
    {
        // A fresh read replaces the cached value only when the store holds a string under that
        // name; otherwise null is returned and the cache keeps its old value.
        if (forceRegRead)
        {
            if (_dataStoreEntry?.GetValue(feature.ToString()) is not string value)
            {
                return null;
            }

            EnabledFeatures[feature] = value;
        }

        return EnabledFeatures.GetValueOrDefault(feature);
    }

    public static int GetValueInt(Feature feature, int defaultValue = default, bool forceRegRead = false)
    {
        // A missing or unparsable value yields defaultValue: "250" gives 250, "abc" gives the
        // default.
        return int.TryParse(GetValue(feature, forceRegRead), out var intValue)
            ? intValue
            : defaultValue;
    }

    public static List<int> GetValueIntList(Feature feature, List<int> defaultValue = null, bool forceRegRead = false)
    {
        var value = GetValue(feature, forceRegRead);
        // Falls back to defaultValue when the value is missing or StringHelper.ToIntList returns
        // null.
        return (value == null ? null : StringHelper.ToIntList(value)) ?? defaultValue;
    }

    public static void SetValue(Feature feature, object value)
    {
        SetValue(Enum.GetName(feature), value);
    }

    /// <summary>
    /// Only the store is written; IsFeatureEnabled and GetValue without forceRegRead keep returning
    /// the cached value until it is reread or reset.
    /// </summary>
    private static void SetValue(string featureName, object value)
    {
        _dataStoreEntry?.SetValue(featureName, value);
    }

    /// <summary>
    /// Rereads the feature from the store and applies it to the property. A value naming a member
    /// of TEnum, in any case, is applied unless it already matches, in which case false comes back
    /// and nothing is written. Any other value, null included, moves the property to the next
    /// member in declaration order, wrapping round: with three members and the last current, the
    /// index becomes 3 % 3 = 0. After a change, the feature name plus "Acknowledged" is set to true
    /// in the store and true is returned.
    /// </summary>
    public static bool SetPropertyFromFeatureToggle<TEnum>(PropertyAccessor<TEnum> property, Feature feature) where TEnum : struct, Enum
    {
        var key = feature.ToString();
        var value = GetValue(feature, true);
        LogHelper.Logger.LogInformation("feature toggle {Feature} value {Value}", feature, value);

        TEnum enumValue;

        if (Enum.TryParse(value, true, out TEnum valueEnum))
        {
            if (valueEnum.Equals(property.Get()))
            {
                return false;
            }
            LogHelper.Logger.LogInformation("{s} changed to: {value}", key, valueEnum);
            enumValue = valueEnum;
        }
        else
        {
            var enumValues = (TEnum[])Enum.GetValues(typeof(TEnum));
            // IndexOf gives -1 when the current value isn't a declared member, so the first member
            // is chosen.
            var currentIndex = Array.IndexOf(enumValues, property.Get()) + 1;
            enumValue = enumValues[currentIndex % enumValues.Length];
            LogHelper.Logger.LogInformation("{s} key set to {s} which is not a valid value.  Using Random data {nextOption}",
                key, value, enumValue);
        }

        property.Set(enumValue);
        SetValue(key + "Acknowledged", true);

        return true;
    }

    public static void LogFeatureToggles(ILogger logger)
    {
        // Lists only what was loaded into the cache, one "Name: value" line per feature.
        var features = EnabledFeatures.Select(feature => $"{feature.Key}: {feature.Value}");
        var newLine = Environment.NewLine;
        logger.LogInformation("*** Feature toggles:{nl}{toggles}", newLine, string.Join(newLine, features));
    }

    public static string GetPretendBrinovelModel(string deviceFriendlyName)
    {
        var value = GetValue(Feature.PretendBrinovelModels);
        return FindValueInCommaSeparatedPairs(deviceFriendlyName, value);
    }
    
    /// <summary>
    /// The per-device map is checked first and always from the cache; only the fallback
    /// UseCaseIniPath honours forceRegRead.
    /// </summary>
    public static string GetUseCaseIniPath(string deviceFriendlyName = null, bool forceRegRead = false)
    {
        if (deviceFriendlyName != null)
        {
            var perDeviceString = GetValue(Feature.UseCaseIniPathPerDevice);
            var value = FindValueInCommaSeparatedPairs(deviceFriendlyName, perDeviceString);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return GetValue(Feature.UseCaseIniPath, forceRegRead);
    }

    /// <summary>
    /// Splits dataSet into trimmed items and each item into a trimmed key and value, returning the
    /// value of the first item whose key occurs anywhere in valueToFind, ignoring case. With
    /// valueToFind "Speakers (Foo USB)" and dataSet "Foo=a.ini, Bar=b.ini" it returns "a.ini". An
    /// item reached without exactly one '=', such as the empty one a trailing comma leaves, throws
    /// InvalidOperationException.
    /// </summary>
    private static string FindValueInCommaSeparatedPairs(string valueToFind, string dataSet, char listItemSeparator = ',', char keyValueSeparator = '=')
    {

        // ex: feature in the form of 'featureA=blah, featureB=foo, featureC=bar'

        if (string.IsNullOrEmpty(valueToFind) || string.IsNullOrEmpty(dataSet))
        {
            return null;
        }

        var keyValuePairStrings = dataSet.Split(listItemSeparator, StringSplitOptions.TrimEntries);
        foreach (var keyValuePair in keyValuePairStrings)
        {
            var keyValue = keyValuePair.Split(keyValueSeparator, StringSplitOptions.TrimEntries);
            if (keyValue.Length != 2)
            {
                throw new InvalidOperationException("Malformed feature toggle: " + keyValuePair);
            }

            // Substring matching means that when one key is contained in another, the one listed
            // first wins.
            if (valueToFind.Contains(keyValue[0], StringComparison.InvariantCultureIgnoreCase))
            {
                return keyValue[1];
            }
        }

        return null;
    }

    public static void ResetEnabledFeatures(IDataStore dataStore, Dictionary<Feature, string> enabledFeatures = null)
    {
        InitializeStaticFeatures(dataStore, enabledFeatures);
    }

    /// <summary>
    /// With no key yet, the key is created empty, so the watcher sees the value once it is set.
    /// </summary>
    public static IDataStoreWatcher CreateWatcher(Feature feature)
    {
        // A newly created key is kept in _dataStoreEntry, so later GetValue and SetValue calls use
        // it too.
        return (_dataStoreEntry ??= new RegistryDataStore().CreateKey(FEATURE_TOGGLE_REG_KEY, true)).CreateWatcher(feature.ToString());
    }

    public static bool AccessibilityUnlocked
    {
        get
        {
            if (_accessibilityUnlocked.HasValue)
            {
                return _accessibilityUnlocked.Value;
            }

            var filePath = FileHelper.GetFileFromWorkingDirectory("", "unlock.txt");
            // The UnlockCode comparison is exact and uses the cache, while unlock.txt in the
            // working directory is trimmed and compared ignoring case.
            _accessibilityUnlocked = GetValue(Feature.UnlockCode) == "Accessibility" ||
                                     (File.Exists(filePath) &&
                                     File.ReadAllText(filePath).Trim().Equals("Accessibility", StringComparison.OrdinalIgnoreCase));

            return _accessibilityUnlocked.Value;
        }
    }
}
