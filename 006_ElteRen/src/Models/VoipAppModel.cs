/*
 * Describes one running voip executable and the audio endpoints it uses. The name is normalized so
 * that models compare regardless of path or case. A detection model supplies one device, which
 * goes into the playback or recording list by its data flow. Equality and hashing cover the name
 * and both lists, but not IsFake.
 */
using ElteRen.Interfaces;
using ElraBex.Helper;
using TelbeRia.Helper;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElteRen.Models;

public class VoipAppModel
{
    /// <summary>
    /// Used only by ToString, to turn stored device ids into friendly names.
    /// </summary>
    private readonly DeviceManager<TelvevexDevice> _deviceManager;

    public string ExeName { get; }
    private bool IsFake { get; }
    public List<string> PlaybackDevices { get; } = [];
    public List<string> RecordingDevices { get; } = [];

    public VoipAppModel(string exeName, IProvideVoipDeviceDetection deviceModel) : this(exeName, deviceModel.DeviceId, deviceModel.Flow, deviceModel.IsFake)
    {

    }
    /// <summary>
    /// Passes no device id, so both device lists start empty.
    /// </summary>
    public VoipAppModel(string exeName, bool isFake) : this(exeName, null, null, isFake)
    {
    }

    private VoipAppModel(string exeName, string deviceId, DataFlow? flow, bool isFake = false)
    {
        IsFake = isFake;
        _deviceManager = HostHelper.GetService<DeviceManager<TelvevexDevice>>();
        // For example, "C:\Apps\Foo.EXE" becomes "foo.exe".
        ExeName = Path.GetFileName(exeName).ToLower();

        if (deviceId == null)
        {
            return;
        }

        switch (flow)
        {
            case DataFlow.Render:
                PlaybackDevices.Add(deviceId);
                break;

            case DataFlow.Capture:
                RecordingDevices.Add(deviceId);
                break;
            default:
                // Only Render and Capture are accepted; any other flow with a device id throws.
                throw new InvalidDataException($"Unsupported {nameof(DataFlow)} {flow}");
        }
    }

    public override string ToString()
    {
        // An id the device manager cannot resolve gives an empty name, which still leaves its
        // comma.
        var playbackDevicesNames = string.Join(",", PlaybackDevices.Select(id => _deviceManager.GetDeviceById(id)?.FriendlyName));
        var recordingDevicesNames = string.Join(",", RecordingDevices.Select(id => _deviceManager.GetDeviceById(id)?.FriendlyName));

        var isFake = IsFake ? "Fake " : "";
        return $"{isFake}Exe: {ExeName}, PlaybackDevices: {playbackDevicesNames}, RecordingDevices: {recordingDevicesNames}";
    }

    public override bool Equals(object obj)
    {
        if (obj is not VoipAppModel model)
        {
            return false;
        }

        // The lists are compared in order, so the same devices added in a different order are not
        // equal.
        return Equals(ExeName, model.ExeName)
               && PlaybackDevices.SequenceEqual(model.PlaybackDevices)
               && RecordingDevices.SequenceEqual(model.RecordingDevices);
    }

    /// <summary>
    /// Hashes the name and the lists' contents, as Equals compares them, so equal models hash
    /// alike.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(ExeName, string.Join(",", PlaybackDevices), string.Join(",", RecordingDevices));
    }
}
