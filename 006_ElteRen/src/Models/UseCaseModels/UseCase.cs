/*
 * Builds one audio use case from an INI section: three tunings (EFX default, MFX default, MFX
 * media) plus the lists that say when the use case applies, such as apps, processes, orientations,
 * endpoints, hearing profile and minimum volume. FromIniSection reads each tuning through
 * GetTuningFromSection, which asks GetKeyName for the base key name. It then gets left and right
 * IDs from TuningIdForKey and per-channel versions from GetTuningVersionFromIniSection.
 * FromHearingProfile builds a use case with no INI file, where only the EFX tuning is filled.
 * ToString renders every field except HearingProfile for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElraBex.Enums;
using ElraBex.Helper;
using TelbeRia.Enums;
using TelbeRia.Helper;
using TelbeRia.Models;
using IniParser.Model;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using Vanara.PInvoke;
using Windows.Devices.Sensors;
using EndpointFormFactor = ElraBex.Models.EndpointFormFactor;

namespace ElteRen.Models.UseCaseModels;

public class UseCase
{
    /// <summary>
    /// Base names for INI keys. Tuning IDs are looked up as base + "_left"/"_right", and versions
    /// as base + "_left_version"/"_right_version", so "mfx_media" gives "mfx_media_right_version".
    /// </summary>
    private const string EFX_KEY_NAME = "efx";
    private const string MFX_DEFAULT_KEY_NAME = "mfx_default";
    private const string MFX_MEDIA_KEY_NAME = "mfx_media";
    private const string LEFT_KEY_NAME = "left";
    private const string RIGHT_KEY_NAME = "right";
    private const string VERSION_KEY_NAME = "version";
    private const string APPS_KEY_NAME = "apps";
    private const string PROCESSES_KEY_NAME = "processes";
    private const string CONTORTIONS_KEY_NAME = "contortions";
    private const string ORIENTATIONS_KEY_NAME = "orientations";
    private const string DISPLAY_ORIENTATIONS_KEY_NAME = "display_orientations";
    public const string HEARING_PROFILE_KEY_NAME = "hearing_profile";
    private const string MIN_VOLUME_KEY_NAME = "min_volume";
    private const string ENDPOINTS_KEY_NAME = "endpoints";

    public string Name { get; }
    /// <summary>
    /// Directory part of the INI path passed to FromIniSection, or null when no path was given;
    /// FromHearingProfile never sets it.
    /// </summary>
    public string Directory { get; private init; }

    public Tuning EfxTuning { get; }
    public Tuning MfxDefaultTuning { get; }
    public Tuning MfxMediaTuning { get; }
    /// <summary>
    /// All lists start empty, so a list whose key is absent from the section and never assigned
    /// stays empty rather than null.
    /// </summary>
    public List<string> Apps { get; private init; } = [];
    public List<string> Processes { get; private init; } = [];
    public List<Contortion> Contortions { get; private init; } = [];
    public List<SimpleOrientation> Orientations { get; private init; } = [];
    public List<DisplayOrientation> DisplayOrientations { get; private init; } = [];
    public List<EndpointFormFactor> Endpoints { get; private init; } = [];
    public List<int> HearingProfile { get; private init; } = [];
    public List<int> MinVolume { get; private init; } = [];

    /// <summary>
    /// Private, so instances come only from FromIniSection and FromHearingProfile, which then set
    /// the init-only lists through object initializers.
    /// </summary>
    private UseCase(string name, Tuning efxDefault, Tuning mfxDefault, Tuning mfxMedia)
    {
        Name = name;
        EfxTuning = efxDefault;
        MfxDefaultTuning = mfxDefault;
        MfxMediaTuning = mfxMedia;
    }

    /// <summary>
    ///     Find the tuning/pset for a given key inside any expected INI file.
    /// </summary>
    /// <remarks>
    ///     Older TelveVex preset files used to use one key for both channels, and did not follow
    ///     the key naming standards. This method handles the outdated naming syntax as well.
    /// </remarks>
    /// <param name="section"></param>
    /// <param name="key"></param>
    /// <returns>
    /// In order: left tuning ID, right tuning ID. Both will ne non-null in the same logical order
    /// regardless of key naming standards, but one could be null or both could be null
    /// </returns>
    private static (string?, string?) TuningIdForKey(SectionData section, string? key)
    {
        // Key names are compared with string.Equals, so the match is exact and case-sensitive: key
        // "efx" matches only "efx_left". If the same name appears twice, the first key is taken.
        var left = section.Keys
            .FirstOrDefault(keyData => keyData != null && keyData.KeyName.Equals(key + "_left"));
        var right = section.Keys
            .FirstOrDefault(keyData => keyData != null && keyData.KeyName.Equals(key + "_right"));
        
        // Case for correct left/right key naming standards
        if (left != null && right != null) return (left.Value, right.Value);

        // A bare key such as "efx" is the older single-key form. It is only detected for the error
        // log; its value is never returned.
        var legacy = section.Keys
            .FirstOrDefault(keyData => keyData != null && keyData.KeyName.Equals(key ?? ""));
        
        // The result is (null, null) whether or not the legacy key exists, and also when just one
        // of the left/right keys is present.
        if(legacy != null) LogHelper.Logger.LogError("Found {Key} that should no longer be used. INI file used is not compatible!", key);

        // This is a wrong use of the tuning section of the data file
        return (null, null);
    }

    /// <summary>
    /// The section name becomes the use case name. Each list is parsed from the value of its key,
    /// and Directory comes from iniPath when one is given.
    /// </summary>
    public static UseCase FromIniSection(SectionData section, string? iniPath = null)
    {
        var name = section.SectionName;

        // Only these three FxType/mode pairs are read, because GetKeyName throws for any other
        // combination.
        var efxDefault = GetTuningFromSection(section, FxType.Efx, AudioSignalProcessingMode.Default);
        var mfxDefault = GetTuningFromSection(section, FxType.Mfx, AudioSignalProcessingMode.Default);
        var mfxMedia = GetTuningFromSection(section, FxType.Mfx, AudioSignalProcessingMode.Media);
        var apps = StringHelper.ToLowerStringList(section.GetValueOfFirstKey(APPS_KEY_NAME));
        var processes = StringHelper.ToLowerStringList(section.GetValueOfFirstKey(PROCESSES_KEY_NAME));
        var contortions = StringHelper.ToEnumList<Contortion>(section.GetValueOfFirstKey(CONTORTIONS_KEY_NAME));
        var orientations = StringHelper.ToEnumList<SimpleOrientation>(
            section.GetValueOfFirstKey(ORIENTATIONS_KEY_NAME)
        );
        var displayOrientations = StringHelper.ToEnumList<DisplayOrientation>(
            section.GetValueOfFirstKey(DISPLAY_ORIENTATIONS_KEY_NAME)
        );
        var hearingProfile = StringHelper.ToIntList(
            section.GetValueOfFirstKey(HEARING_PROFILE_KEY_NAME)
        );
        var minVolume = StringHelper.ToIntList(
            section.GetValueOfFirstKey(MIN_VOLUME_KEY_NAME)
        );
        
        var endpoints = StringHelper.ToEnumList<EndpointFormFactor>(
            section.GetValueOfFirstKey(ENDPOINTS_KEY_NAME)
        );


        // The constructor takes only the name and tunings; the lists are set through init-only
        // setters in the initializer.
        return new UseCase(name, efxDefault, mfxDefault, mfxMedia)
        {
            Apps = apps,
            Processes = processes,
            Contortions = contortions,
            Orientations = orientations,
            DisplayOrientations = displayOrientations,
            HearingProfile = hearingProfile,
            Endpoints = endpoints,
            MinVolume = minVolume,
            Directory = iniPath is not null ? System.IO.Path.GetDirectoryName(iniPath) : null
        };
    }

    /// <summary>
    /// IDs and versions are looked up independently, so a tuning can carry a version with a null
    /// ID. For example, "efx_left_version" without the ID pair gives null IDs and a left version
    /// only.
    /// </summary>
    private static Tuning GetTuningFromSection(
        SectionData section, FxType fxType, AudioSignalProcessingMode mode
    )
    {
        var key = GetKeyName(fxType, mode);

        var (leftId, rightId) = TuningIdForKey(section, key);

        // && binds tighter than ||, so this is true only when exactly one of the two IDs is null.
        if (leftId == null && rightId != null || leftId != null && rightId == null)
            LogHelper.Logger.LogError(
                "Error: Encountered a use case {Name} that defines ONLY a left, or ONLY a right tuning.",
                section.SectionName
            );

        var leftVersion = GetTuningVersionFromIniSection(section, fxType, mode, Channel.Left);
        var rightVersion = GetTuningVersionFromIniSection(section, fxType, mode, Channel.Right);

        return new Tuning(leftId, rightId, leftVersion, rightVersion, fxType, mode);
    }

    /// <summary>
    /// Maps an FxType/mode pair to its base key name. Efx with Media, or any other pair not listed,
    /// throws NotSupportedException.
    /// </summary>
    private static string GetKeyName(FxType fxType, AudioSignalProcessingMode mode)
    {
        return (fxType, mode) switch
        {
            (FxType.Efx, AudioSignalProcessingMode.Default) => EFX_KEY_NAME,
            (FxType.Mfx, AudioSignalProcessingMode.Default) => MFX_DEFAULT_KEY_NAME,
            (FxType.Mfx, AudioSignalProcessingMode.Media) => MFX_MEDIA_KEY_NAME,
            _ => throw new NotSupportedException($"Not supported: fxType = {fxType}, mode = {mode}")
        };
    }

    /// <summary>
    ///     Returns null if no versions are specified explicitly
    /// </summary>
    /// <remarks>
    ///     Version IDs will not be specified by the preset files, but our program needs them
    /// </remarks>
    private static TuningVersion? GetTuningVersionFromIniSection(
        SectionData section, FxType fxType, AudioSignalProcessingMode mode, Channel channel)
    {
        var key = GetKeyName(fxType, mode);

        // Any channel other than Left or Right throws instead of building a key.
        var channelStr = channel switch
        {
            Channel.Left => LEFT_KEY_NAME,
            Channel.Right => RIGHT_KEY_NAME,
            _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, null)
        };
        // For Efx, Default and Left this gives "efx_left_version".
        var keyToFind = key + "_" + channelStr + "_" + VERSION_KEY_NAME;

        var versionStr = section.GetValueOfFirstKey(keyToFind);

        // The raw string goes to TuningVersion unchanged. A missing key yields null rather than a
        // default version.
        if (versionStr != null) return new TuningVersion(versionStr);

        return null;
    }

    public override string ToString()
    {
        var nl = Environment.NewLine;
        // The processes line is printed only when processes exist and no apps do; otherwise it is
        // the empty string and the line is skipped.
        var processes = Processes.Count > 0 && Apps.Count <= 0 ? $"Processes (deprecated):    {string.Join(",", Processes)}{nl}" : "";
        return
            $"UseCase Name:              {Name}{nl}" +
            $"EFX Left:                  {EfxTuning.LeftChannel?.Id}{nl}" +
            $"EFX Right:                 {EfxTuning.RightChannel?.Id}{nl}" +
            $"EFX Left Version:          {EfxTuning.LeftChannel?.Version}{nl}" +
            $"EFX Right Version:         {EfxTuning.RightChannel?.Version}{nl}" +
            $"MFX Default Left:          {MfxDefaultTuning.LeftChannel?.Id}{nl}" +
            $"MFX Default Right:         {MfxDefaultTuning.RightChannel?.Id}{nl}" +
            $"MFX Default Left Version:  {MfxDefaultTuning.LeftChannel?.Version}{nl}" +
            $"MFX Default Right Version: {MfxDefaultTuning.RightChannel?.Version}{nl}" +
            $"MFX Media Left:            {MfxMediaTuning.LeftChannel?.Id}{nl}" +
            $"MFX Media Right:           {MfxMediaTuning.RightChannel?.Id}{nl}" +
            $"MFX Media Left Version:    {MfxMediaTuning.LeftChannel?.Version}{nl}" +
            $"MFX Media Right Version:   {MfxMediaTuning.RightChannel?.Version}{nl}" +
            $"Apps:                      {string.Join(",", Apps)}{nl}" +
            processes +
            $"Contortions:               {string.Join(",", Contortions)}{nl}" +
            $"Orientations:              {string.Join(",", Orientations)}{nl}" +
            $"Display Orientations:      {string.Join(",", DisplayOrientations)}{nl}" +
            $"Min Volume:                {string.Join(",", MinVolume)}{nl}" +
            $"Endpoints:                 {string.Join(",", Endpoints)}";
    }

    /// <summary>
    /// Builds a use case for hearing profile oneBasedIndex. For index 3 the name is "PSAP Profile
    /// 3", the EFX IDs are "EfxTuning_3L" and "EfxTuning_3R", and both channels use version (0, 0,
    /// 3).
    /// </summary>
    public static UseCase FromHearingProfile(int oneBasedIndex, string hearingProfile)
    {
        // The same version object is shared by both channels. The unchecked uint cast turns a
        // negative index into a large value, so -1 becomes 4294967295.
        var tv = new TuningVersion(0, 0, (uint)oneBasedIndex);
        const string psapName = "PSAP Profile";
        var psapEfxName = "EfxTuning";
        // Both MFX tunings are built with null IDs and versions, and the endpoint list sets the
        // form factors this profile applies to.
        return new UseCase(
            $"{psapName} {oneBasedIndex}",  
            new Tuning($"{psapEfxName}_{oneBasedIndex}L", $"{psapEfxName}_{oneBasedIndex}R", tv, tv,
                FxType.Efx, AudioSignalProcessingMode.Default),
            new Tuning(null, null, null, null, FxType.Mfx, AudioSignalProcessingMode.Default),
            new Tuning(null, null, null, null, FxType.Mfx, AudioSignalProcessingMode.Media))
        {
            Endpoints = [
                EndpointFormFactor.Speakers,
                EndpointFormFactor.Headphones,
                EndpointFormFactor.SPDIF,
                EndpointFormFactor.AnalogNetwork,
                EndpointFormFactor.Microphone,
                EndpointFormFactor.LineLevel,
                EndpointFormFactor.Unknown,
                EndpointFormFactor.Handset
            ],
            HearingProfile = StringHelper.ToIntList(hearingProfile)
        };
    }
}
