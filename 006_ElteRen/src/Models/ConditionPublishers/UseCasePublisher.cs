/*
 * Picks a use case for one audio device from its UseCaseOptions and writes that use case's three
 * tunings (EFX, MFX default, MFX media) through ApoHelper. The constructor writes the last listed
 * use case to the Default tuning location. After that, each HandleConditionChange matches the
 * current conditions to a use case, writes it to the MMDev location, records it in CurrentUseCase,
 * resets the blocker and raises PublishedChange. GetUseCaseOptions builds the options a publisher
 * can be created with, returning null when there is nothing to publish, and CleanUpIfNeeded
 * deletes both tuning locations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElraBex.Helper;
using ElraBex.Models;
using TelbeRia;
using TelbeRia.Helper;
using TelbeRia.Interfaces;
using TelbeRia.Models;
using ElteRen.Events;
using ElteRen.Helper;
using ElteRen.Interfaces;
using ElteRen.Models.UseCaseModels;
using Microsoft.Extensions.Logging;

namespace ElteRen.Models.ConditionPublishers;

/// <summary>
/// Uses an <see cref="IConditionEvaluator"/> to determine use cases, and writes tunings to the registry
/// </summary>
public class UseCasePublisher : IPublishConditionChanges
{
    private readonly IDevice _device;
    public UseCaseOptions UseCaseOptions { get; }
    public UseCase? CurrentUseCase { get; private set; }

    public UseCasePublisher(IDevice device, UseCaseOptions useCaseOptions)
    {
        _device = device;
        UseCaseOptions = useCaseOptions;

        // When the options came from a source that yielded no use cases, nothing is written here,
        // and HandleConditionChange also returns early because the list is empty.
        if (UseCaseOptions is { Source: not null, UseCases.Count: 0 })
        {
            LogHelper.Logger.LogInformation("Device {Device} has use cases, but will be ignored", device.FriendlyName);
            return;
        }

        // The last entry in the list is written as the initial tuning set, to the Default location
        // rather than MMDev, before any conditions are known.
        var useCase = UseCaseOptions.UseCases[^1];
        var tunings = new List<Tuning> { useCase.EfxTuning, useCase.MfxDefaultTuning, useCase.MfxMediaTuning };
        WriteTuningsToRegistry(_device, tunings, useCase.Directory, ApoHelper.TuningsLocation.Default);
    }

    /// <summary>
    /// Loads a list of <see cref="UseCase"/>s, respecting a possible XU Source during runtime
    /// </summary>
    public static UseCaseOptions? GetUseCaseOptions(IDevice device)
    {
        // Only headphone devices query an SSID through XU; every other form factor passes null to
        // the traversal.
        var ssid = device.FormFactor == EndpointFormFactor.Headphones ? XuHelper.GetSsidEx(device) : null;
        // The predicate keeps only use cases whose HearingProfile is empty.
        var options = UseCaseOptions.TraverseForUseCases(device, useCase => useCase.HearingProfile.Count == 0, ssid);
        // A found source with no matching use cases is reported as null, the same case the
        // constructor logs and ignores.
        return options is { Source: not null, UseCases.Count: 0 } ? null : options;
    }

    public ExecuteAction PublishAction => ApoHelper.GetPublishAction(_device);

    public void HandleConditionChange(Conditions conditions, bool logWhenSkipWriting, ExecuteAction executeAction)
    {
        if (UseCaseOptions.UseCases.Count == 0)
        {
            // No use cases, nothing to do
            return;
        }

        // The device-level action is read again on every call, and SkipWriting here stops the
        // write whatever the executeAction argument says.
        var publishAction = ApoHelper.GetPublishAction(_device);
        if (publishAction == ExecuteAction.SkipWriting)
        {
            LogHelper.Logger.LogWarning("Use-cases not written for device {Device}: publishAction {Status}", _device.Id, publishAction);
            return;
        }

        var matchingUseCase = GetUseCaseForCurrentConditions(_device, conditions);
        // Writing is skipped when no use case matches. It is also skipped when neither the device
        // action nor the caller's executeAction asks to clear blockers and the match equals the
        // use case already written. For example, Write plus Write with an unchanged match returns
        // here, while WriteButClearBlockersFirst from either side rewrites the same use case.
        if (matchingUseCase is null || (publishAction != ExecuteAction.WriteButClearBlockersFirst && executeAction != ExecuteAction.WriteButClearBlockersFirst && Equals(CurrentUseCase, matchingUseCase)))
        {
            if (logWhenSkipWriting)
            {
                LogHelper.Logger.LogInformation("Skip writing of use case: {uc}", matchingUseCase?.Name);
            }
            return;
        }

        // CurrentUseCase is set before the write and cleared when the write fails (caught and
        // logged below), so the next condition change writes it again.
        CurrentUseCase = matchingUseCase;
        var tunings = new List<Tuning> { CurrentUseCase.EfxTuning, CurrentUseCase.MfxDefaultTuning, CurrentUseCase.MfxMediaTuning };
        if (!WriteTuningsToRegistry(_device, tunings, CurrentUseCase.Directory, ApoHelper.TuningsLocation.MMDev))
        {
            CurrentUseCase = null;
            return;
        }
        // The blocker is reset only after all three tunings were written without an exception.
        ApoHelper.ResetTelvevexBlocker(_device);

        var nl = Environment.NewLine;
        var s = ToString();
        LogHelper.Logger.LogInformation("UseCases changed:{nl}{UseCases}", nl, s);
        LogHelper.ToEventViewer("TELVEVEX:" + nl + s);
        PublishedChange?.Invoke(this, new PublishedChangedEventArgs(GetUseCaseString(CurrentUseCase), CurrentUseCase));
    }

    private UseCase? GetUseCaseForCurrentConditions(IDevice device, Conditions conditions)
    {
        var processNames = conditions.VoipApps;
        var contortion = conditions.Contortion;
        var orientation = conditions.Orientation;
        var displayOrientation = conditions.DisplayOrientation;
        // Volume is optional: a device missing from PlaybackVolumeMap is matched with null.
        // Rounding toward negative infinity floors every value, so -12.2 dB and -12.7 dB both
        // become -13.
        int? volumeDb = conditions.PlaybackVolumeMap.TryGetValue(device.Id, out var volumeDbDouble) ? (int)Math.Round(volumeDbDouble, MidpointRounding.ToNegativeInfinity) : null;

        var maybeUseCase = UseCaseOptions.GetFirstMatch(device, processNames, contortion, orientation, displayOrientation, volumeDb);
        if (maybeUseCase is null)
        {
            var nl = Environment.NewLine;
            LogHelper.Logger.LogError("Found no use case for {device} matching conditions:{nl}processes: {procs}{nl}contortion: {contort}{nl}orientation: {orient}{nl}display orientation: {do}", device.FriendlyName, nl, processNames, nl, contortion, nl, orientation, nl, displayOrientation);
        }
        return maybeUseCase;
    }

    /// <summary>
    /// Writes and reports each tuning in order. The first exception ends the loop and returns
    /// false, and tunings written before it are not undone here.
    /// </summary>
    private static bool WriteTuningsToRegistry(IDevice device, List<Tuning> tunings, string directory, ApoHelper.TuningsLocation location = ApoHelper.TuningsLocation.Default)
    {
        try
        {
            foreach (var tuning in tunings)
            {
                ApoHelper.WriteTuning(device, tuning, directory, location);
                TelemetryReporter.LogTuningChanged(device.FormFactor, tuning);
            }
            return true;
        }
        catch (Exception e)
        {
            LogHelper.Logger.LogError("Exception writing use-case: {e}", e.Message);
            return false;
        }
    }

    public override string ToString()
    {
        var nl = Environment.NewLine;
        var deviceInfo = DeviceHelper.GetDeviceInfoString(_device);
        var publishedInfo = CurrentUseCase?.ToString() ?? "No use case identified yet";
        return "Device:                    " + deviceInfo + nl + publishedInfo;
    }

    public event EventHandler<PublishedChangedEventArgs>? PublishedChange;

    public void CleanUpIfNeeded()
    {
        // Tunings are deleted only when the options have no Source, and then both the MMDev and
        // Default locations are cleared, the two places this class writes to.
        if (UseCaseOptions.Source is not null)
        {
            // We don't own it
            return;
        }

        ApoHelper.DeleteTunings(_device, ApoHelper.TuningsLocation.MMDev);
        ApoHelper.DeleteTunings(_device, ApoHelper.TuningsLocation.Default);
    }

    private string GetSourceString() => "Use-case source:" + Environment.NewLine + (UseCaseOptions.Source ?? "N/A");

    private string GetUseCaseOptionsString()
    {
        var nl = Environment.NewLine;
        return StringHelper.Join(UseCaseOptions.UseCases.Select(GetUseCaseString), $"{nl}--------{nl}");
    }

    /// <summary>
    /// A null use case renders as a placeholder text, which ActiveConfiguration and the
    /// PublishedChange event use before any use case has been written.
    /// </summary>
    private static string GetUseCaseString(UseCase? useCase) => useCase?.ToString() ?? "***No applicable use-cases available for this device***";

    public string Source => GetSourceString();
    public string Details => GetUseCaseOptionsString();
    public string ActiveConfiguration => GetUseCaseString(CurrentUseCase);
}
