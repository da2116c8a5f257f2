/*
 * Maps a device interface key to a Brinovel model in two steps. GetVidPidFromInterfaceKey pulls
 * the vendor and product ids out of the key, and GetModelFromVidPid checks the vendor before
 * looking the product id up in a fixed map. SmartAmps and Codecs sort the known models into two
 * groups. GetPretendBrinovelModel lets feature toggles supply a model instead.
 */
using ElraBex.Helper;
using TelbeRia.Interfaces;
using TelbeRia.Models;
using System;
using System.Collections.Generic;

namespace TelbeRia.Helper;

public static class BrinovelDeviceHelper
{
    private const string BRINOVEL_VENDOR_ID = "01fa";
    public static readonly List<BrinovelModel> SmartAmps =
        [
            BrinovelModel.Jamerson,
            BrinovelModel.JamersonL54,
            BrinovelModel.JamersonL57,
            BrinovelModel.Buffett
        ];

    public static readonly List<BrinovelModel> Codecs =
        [
            BrinovelModel.Cohen,
            BrinovelModel.Phife,
            BrinovelModel.Lesh
        ];
    /// <summary>
    /// Keys are product ids. The map uses the default case-sensitive comparer, while the vendor
    /// check is case-insensitive.
    /// </summary>
    private static readonly Dictionary<string, BrinovelModel> ModelNameToEnumMap = new()
    {
        { "3556", BrinovelModel.Jamerson },
        { "3554", BrinovelModel.JamersonL54 },
        { "3557", BrinovelModel.JamersonL57 },
        { "3563", BrinovelModel.Buffett },
        // Codecs
        { "4243", BrinovelModel.Cohen },
        { "4245", BrinovelModel.Phife },
        { "4747", BrinovelModel.Lesh }

    };
    public static (string? Vid, string? Pid) GetVidPidFromInterfaceKey(string? interfaceKey)
    {
        if (interfaceKey is null)
        {
            return (null, null);
        }
        // The key is split on both '&' and '#'. For example, "x#man_ab12&func_cd34#y" gives parts
        // that include "man_ab12" and "func_cd34", which yields ("ab12", "cd34").
        var hardwareIds = interfaceKey.Split(["&", "#"], StringSplitOptions.None);

        // This is a case-insensitive prefix match, and the first matching part wins.
        var manu = Array.Find(hardwareIds, part => part.StartsWith("man_", StringComparison.InvariantCultureIgnoreCase));
        if (manu is null)
        {
            return (null, null);
        }

        var func = Array.Find(hardwareIds, part => part.StartsWith("func_", StringComparison.InvariantCultureIgnoreCase));

        // Both parts must be found, or the method returns (null, null). Split('_')[1] keeps only
        // the text between the first and second underscore.
        if (func is not null)
        {
            return (manu.Split('_')[1], func.Split('_')[1]);
        }
        return (null, null);
    }
    /// <summary>
    /// Returns NotBrinovel for any other vendor, and UnknownBrinovelModel for a Brinovel vendor whose pid
    /// is null or not in the map.
    /// </summary>
    public static BrinovelModel GetModelFromVidPid(string? vid, string? pid)
    {
        if (!IsBrinovelVid(vid))
        {
            return BrinovelModel.NotBrinovel;
        }

        if (pid is not null)
        {
            if (ModelNameToEnumMap.TryGetValue(pid, out var model))
            {
                return model;
            }
        }
        return BrinovelModel.UnknownBrinovelModel;
    }

    private static bool IsBrinovelVid(string? vid)
    {
        return vid != null && vid.Equals(BRINOVEL_VENDOR_ID, StringComparison.InvariantCultureIgnoreCase);
    }
    
    /// <summary>
    /// A toggle value for this friendly name must parse as a BrinovelModel member. If it is absent
    /// or does not parse, the result is Cohen when accessibility is unlocked and null otherwise.
    /// </summary>
    public static BrinovelModel? GetPretendBrinovelModel(string friendlyName)
    {
        if (FeatureToggles.GetPretendBrinovelModel(friendlyName) is { } str && Enum.TryParse<BrinovelModel>(str, out var model))
        {
            return model;
        }

        return FeatureToggles.AccessibilityUnlocked ? BrinovelModel.Cohen : null;
    }
}
