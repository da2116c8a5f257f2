/*
 * Sends the current conditions to a device's XU command modules as byte commands: the contortion
 * state, the list of running VoIP apps, and the playback volume when one is known.
 * HandleConditionChange serializes each value with the static Get methods and sends it to every
 * module found at construction. It then logs the serialized bytes and rebuilds ActiveConfiguration
 * before raising PublishedChange. Send failures are only logged, so one failing module or command
 * does not stop the rest. Devices flagged as pretend Brinovel devices get no XU traffic but still
 * go through logging and the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElraBex.Helper;
using ElraBex.Models;
using TelbeRia.Interfaces;
using ElteRen.Events;
using ElteRen.Helper;
using ElteRen.Interfaces;
using Microsoft.Extensions.Logging;
using Vanara;
using Windows.Media.Devices;

namespace ElteRen.Models.ConditionPublishers;

/// <summary>
/// Implements <see cref="IPublishConditionChanges"/>. Publishes condition changes to XU
/// </summary>
public class XuPublisher : IPublishConditionChanges
{
    /// <summary>
    /// The module list is read once in the constructor and reused for every condition change.
    /// </summary>
    private IReadOnlyList<AudioDeviceModule> CommandModules { get; }
    private IDevice Device { get; }
    public string Source => "XU Publisher is active for this device";
    public string Details => "XU Publisher is active for this device";
    /// <summary>
    /// PublishAction is fixed at Write; unlike UseCasePublisher, this class never reports
    /// SkipWriting or a request to clear blockers.
    /// </summary>
    public ExecuteAction PublishAction { get; } = ExecuteAction.Write;
    public string ActiveConfiguration { get; private set; } = "XU Configuration active but no changes have been published.";

    public XuPublisher(IDevice device)
    {
        Device = device;
        CommandModules = XuHelper.GetCommandModules(device);
    }

    public void HandleConditionChange(Conditions conditions, bool logWhenSkipWriting, ExecuteAction executeAction)
    {
        // preprocess and validate input data
        var voipAppNames = conditions.VoipApps.Select(app => VoipAppsHelper.ExeToAppName(app.ExeName)).WhereNotNull().ToList();

        // Send condition changes to XU
        var volDouble = conditions.PlaybackVolumeMap.TryGetValue(Device.Id, out var volumeDb) ? volumeDb : (double?)null;

        // On a fake device, the data written to the XU would make the device be identified as a Brinovel device, which we don't want
        var isFakeDevice = Device.BrinovelDeviceData.IsPretendBrinovelDevice;

        // For each module the commands go out in a fixed order: contortion, VoIP apps, then volume
        // when a value is present.
        if (!isFakeDevice)
        {
            foreach (var module in CommandModules)
            {
                SendContortionCommand(module, conditions.Contortion);
                SendVoipAppsCommand(module, voipAppNames);

                if (volDouble.HasValue)
                {
                    SendVolumeCommand(module, volDouble.Value);
                }
            }
        }

        var cpPrefix = isFakeDevice ? "Fake device sent contortion command" : "Contortion bytes sent";
        // The bytes are serialized again for logging and the event, so they are built even for
        // fake devices that sent nothing.
        var serializedContortion = GetSerializedContortion(conditions.Contortion);
        LogHelper.Logger.LogInformation("{Cp}: {Sc}", cpPrefix, serializedContortion);
        var voipPrefix = isFakeDevice ? "Fake device sent voip command" : "Voip bytes sent";
        var serializedVoipCommand = GetSerializedVoipApps(voipAppNames);
        LogHelper.Logger.LogInformation("{Vp}: {Sv}", voipPrefix, serializedVoipCommand);

        // ActiveConfiguration is replaced on every call with the local send time and the sent
        // bytes as decimal values.
        ActiveConfiguration = $"""
                               Published to XU at {DateTime.Now.ToLocalTime()}
                               {cpPrefix}: {StringHelper.Join(serializedContortion.Select(b => b.ToString()), ", ")}
                               {voipPrefix}: {StringHelper.Join(serializedVoipCommand.Select(b => b.ToString()), ", ")}
                               Volume: {volDouble?.ToString() ?? "N/A"}
                               """;

        var args = new PublishedChangedEventArgs(ActiveConfiguration, null, serializedContortion, serializedVoipCommand);
        PublishedChange?.Invoke(this, args);
    }

    public void CleanUpIfNeeded()
    {
        // No clean-up needed
    }

    public event EventHandler<PublishedChangedEventArgs>? PublishedChange;

    private static void SendContortionCommand(AudioDeviceModule module, Contortion contortion)
    {
        // A null result from SendByteArray leaves the status null, which is not Success and is
        // logged as an error.
        var resultFromSendingContortion = XuHelper.SendByteArray(module, GetSerializedContortion(contortion))?.Status;
        if (resultFromSendingContortion != SendCommandStatus.Success)
        {
            LogHelper.Logger.LogError("Result from sending contortion command: {Res}", resultFromSendingContortion);
        }
    }

    private static void SendVoipAppsCommand(AudioDeviceModule module, List<string> appNames)
    {
        var resultFromSendingVoip = XuHelper.SendByteArray(module, GetSerializedVoipApps(appNames))?.Status;
        if (resultFromSendingVoip != SendCommandStatus.Success)
        {
            LogHelper.Logger.LogError("Result from sending voip apps command: {Res}", resultFromSendingVoip);
        }
    }

    private static void SendVolumeCommand(AudioDeviceModule module, double volumeDb)
    {
        var resultFromSendingVolume = XuHelper.SendByteArray(module, GetSerializedVolume(volumeDb))?.Status;
        if (resultFromSendingVolume != SendCommandStatus.Success)
        {
            LogHelper.Logger.LogError("Result from sending volume command: {Res}", resultFromSendingVolume);
        }
    }

    private static byte[] GetSerializedVolume(double volumeDb)
    {
        var prefix = XuHelper.ToByteArray(XuHelper.ControlCommands.SetVolume);
        // Volume is sent as a 16.16 fixed-point int: -12.5 dB times 65536 gives -819200, packed as
        // four bytes in BitConverter order. The cast truncates toward zero, so -12.50001 dB also
        // yields -819200.
        var volume = BitConverter.GetBytes((int) (volumeDb * 65536));
        return XuHelper.CombineByteArrays(prefix, volume);
    }

    public static byte[] GetSerializedContortion(Contortion contortion)
    {
        var prefix = XuHelper.ToByteArray(XuHelper.ControlCommands.SetLidPosition);
        var contortionPayload = XuHelper.ToByteArray(contortion);
        return XuHelper.CombineByteArrays(prefix, contortionPayload);
    }

    public static byte[] GetSerializedVoipApps(List<string> voipApps)
    {
        var prefix = XuHelper.ToByteArray(XuHelper.ControlCommands.SetActiveAppList);
        var payload = GetVoipAppsByteArray(voipApps);
        return XuHelper.CombineByteArrays(prefix, payload);
    }

    /// <summary>
    /// Payload layout: a 4-byte app count, then for each app a 2-byte length, its ASCII bytes and
    /// one zero byte. For a list holding "abc" that is 4 + 2 + 3 + 1 = 10 bytes, and an empty list
    /// yields only the 4-byte zero count.
    /// </summary>
    private static byte[] GetVoipAppsByteArray(List<string> voipApps)
    {
        var nullTerminator = new byte[1];

        var arrays = new List<byte[]> { BitConverter.GetBytes(voipApps.Count) };

        foreach (var appName in voipApps)
        {
            // The length is the string's character count, taken before ASCII encoding, and is
            // written as two bytes.
            var nameLength = (ushort) appName.Length;
            var arrayOfChars = System.Text.Encoding.ASCII.GetBytes(appName);
            var appNameBytes = XuHelper.CombineByteArrays(
                BitConverter.GetBytes(nameLength),  // First byte containing the string length followed by a null byte
                arrayOfChars,                       // Next bytes represents the string in ascii
                nullTerminator);                    // Final null byte

            arrays.Add(appNameBytes);
        }

        return XuHelper.CombineByteArrays(arrays.ToArray());
    }
}
