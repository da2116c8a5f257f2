/*
 * Formats device descriptions for log text and cuts a GUID-like tail from an endpoint id.
 */
using ElraBex.Models;
using TelbeRia.Helper;
using TelbeRia.Interfaces;
using NAudio.CoreAudioApi;
using System;

namespace TelbeRia.Helper;

public static class DeviceHelper
{
    public static string GetDeviceInfoString(this ICLMMDevice device)
    {
        return GetDeviceInfoString(device.FriendlyName, device.ID, device.FormFactor);
    }

    public static string GetDeviceInfoString(this IDevice device)
    {
        return GetDeviceInfoString(device.FriendlyName, device.Id, device.FormFactor);
    }
    private static string GetDeviceInfoString(string name, string id, EndpointFormFactor formFactor)
    {
        return $"{name} {id} - {formFactor}";
    }
    /// <summary>
    /// Returns the text after the last '.'. For example, "a.b.{x}" gives "{x}", and an id with no
    /// dot comes back whole.
    /// </summary>
    public static string GuidFromId(string id)
    {
        var split = id.Split(".");
        return split[^1];
    }

}
