/*
 * Reads the volume level of a capture endpoint's boost control. It takes the control's name from a
 * value under a local-machine registry key. It then walks the devices downstream of the endpoint
 * in the audio topology and follows each connector's chain of incoming parts until a part has that
 * name. Render endpoints, a missing match and any exception all give null.
 */
using ElraBex.Helper;
using TelbeRia.Interfaces;
using TelbeRia.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NAudio.Wasapi.CoreAudioApi;
using System;

namespace TelbeRia.Helper;

public static class MicHelper
{
    private const string MIC_BOOST_REG_KEY =
        "SYSTEM\\ControlSet001\\Control\\MediaCategories\\{2BC31D6A-96E3-11d2-AC4C-00C04F8EFB68}";
    /// <summary>
    /// Returns null when the key or its "Name" value is missing.
    /// </summary>
    public static string GetMicrophoneBoostName()
    {
        using var key = Registry.LocalMachine.OpenSubKey(MIC_BOOST_REG_KEY);
        return (string?)key?.GetValue("Name");
    }
    public static AudioVolumeLevel? GetMicBoost(ICLMMDeviceEnumerator enumerator, string id)
    {
        try
        {
            using var micDevice = enumerator.GetDevice(id);
            // Only capture endpoints are searched, so render endpoints return null at once.
            if (micDevice.DataFlow == NAudio.CoreAudioApi.DataFlow.Render)
            {
                return null;
            }

            var micBoostName = GetMicrophoneBoostName();
            ICLMMDevice? deviceHolder = null;
            // Walks downstream devices in the topology, checking the parts feeding each connector for
            // one named like the boost control; deviceHolder carries state between steps.
            var device = CLMMDevice.GetDownstreamDevice(enumerator, micDevice, ref deviceHolder);
            while (device != null)
            {
                var connectorCount = device.DeviceTopology.ConnectorCount;
                for (uint j = 0; j < connectorCount; j++)
                {
                    // Each step follows only the first incoming part, so side branches of the
                    // topology are never visited.
                    for (var part = device.DeviceTopology.GetConnector(j).Part.PartsIncoming?[0]; part != null; part = part.PartsIncoming?[0])
                    {
                        LogHelper.Logger.LogInformation("Part name {J}: {Name}", j, part.Name);
                        // Matches on exact, case-sensitive name equality.
                        if (Equals(part.Name, micBoostName))
                        {
                            return part.AudioVolumeLevel;
                        }
                    }
                }
                device = CLMMDevice.GetDownstreamDevice(enumerator, device, ref deviceHolder);
            }
        }
        catch (Exception exception)
        {
            // The caller sees only null; the reason is written to the log.
            LogHelper.Logger.LogError("Unable to query mic boost support: {Exception}", exception.ToString());
        }
        return null;
    }
}
