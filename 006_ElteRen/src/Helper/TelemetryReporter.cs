/*
 * Sends audio telemetry as ETW events. Construction subscribes to default-endpoint changes. Each
 * change is resolved to a device, flattened into a "Key: value," string and written as event 7.
 * Tuning changes come in through a static method as event 8. Dispose removes the subscription.
 */
using System.Diagnostics.Tracing;
using TelbeRia.Events;
using TelbeRia.Helper;
using TelbeRia.Models;
using ElteRen.Models;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;
using ElraBex.Models;
using NAudio.CoreAudioApi;
namespace ElteRen.Helper;

public sealed class TelemetryReporter : IDisposable
{
	private readonly DeviceManager<TelvevexDevice> _deviceManager;

	public TelemetryReporter(DeviceManager<TelvevexDevice> deviceManager)
	{
		_deviceManager = deviceManager;
		_deviceManager.NotificationClient.OnDefaultEndpointChanged += OnDefaultEndpointChanged;
	}

	private void OnDefaultEndpointChanged(object? sender, DefaultDeviceEventArgs e)
	{
		var device = _deviceManager.GetDeviceById(e.DeviceId);
		// An id unknown to the device manager is logged, and no event is sent.
		if (device is null)
		{
			LogHelper.Logger.LogError("Device ID {Id} was not found in device manager", e.DeviceId);
			return;
		}

		LogDefaultDeviceChanged(device.Id, device.FriendlyName, device.BrinovelDeviceData.DeviceInstancePath ?? "N/A", e.Role,
			e.Flow);
	}

	private static void LogDefaultDeviceChanged(string deviceId, string desc, string devicePath, Role role, DataFlow flow)
	{
		// Commas inside values become '-' because ',' ends each field, e.g. a description "Mic,
		// Array" is sent as "Mic- Array".
		var payload = $"Default_device_id: {ReplaceCommas(deviceId, '-')}," +
		              $"Device_description: {ReplaceCommas(desc, '-')}," +
		              $"Device_instance_path: {ReplaceCommas(devicePath, '-')}," +
		              $"Role: {role}," +
		              $"Direction: {flow},";
		TelvevexEventSource.Log.DefaultDeviceChanged(payload);
	}

	public static void LogTuningChanged(EndpointFormFactor formFactor, Tuning tuning)
	{
		// Invalid tunings are dropped without an event.
		if (!tuning.IsValid)
		{
			return;
		}
		var payload = $"Fx_type: {tuning.FxType} {tuning.AspMode}," +
		              $"Form_factor: {formFactor}," +
		              $"Left_tuning_bin: {ReplaceCommas(tuning.LeftChannel?.Id, '-')}," +
		              $"Right_tuning_bin: {ReplaceCommas(tuning.RightChannel?.Id, '-')},";
		TelvevexEventSource.Log.PresetTuningChanged(payload);
	}

	/// <summary>
	/// Null input, such as a missing channel, becomes "N/A".
	/// </summary>
	private static string ReplaceCommas(string? input, char replaceWith = '-') => input?.Replace(',', replaceWith) ?? "N/A";

	public void Dispose()
	{
		_deviceManager.NotificationClient.OnDefaultEndpointChanged -= OnDefaultEndpointChanged;
	}

	/// <summary>
	/// Each method's Event attribute id matches its WriteEvent id, and each method also copies the
	/// payload to the app log first.
	/// </summary>
	[EventSource(Guid = "{D4A1F9B2-3C6E-4F8B-9A2E-1F7D2C9E8A3B}")]
	private sealed class TelvevexEventSource : EventSource
	{
		/// <summary>
		/// Single shared instance used by both logging methods.
		/// </summary>
		public static readonly TelvevexEventSource Log = new();

		[Event(7, Message = "Default Device Changed: {0}", Level = EventLevel.Informational)]
		public void DefaultDeviceChanged(string deviceChangedPayload)
		{
			LogHelper.Logger.LogInformation("Sending device changed to etw {Payload}",deviceChangedPayload);
			WriteEvent(7, deviceChangedPayload);
		}

		[Event(8, Message = "Preset Tuning Changed: {0}", Level = EventLevel.Informational)]
		public void PresetTuningChanged(string presetChangedPayload)
		{
			LogHelper.Logger.LogInformation("Sending preset tuning changed to etw {Payload}",presetChangedPayload);
			WriteEvent(8, presetChangedPayload);
		}
	}
}
