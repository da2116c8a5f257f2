// Stand-in for the display functions of Vanara.PInvoke.User32, which NuGet does not serve here.
// Displays come from $STANDIN_HOME/display/displays.json, in the order Windows numbers them:
// [{"FriendlyName":"Built-in","DevicePath":"\\\\?\\DISPLAY#INT1","Internal":true,"Rotation":90}, ...]
// (Rotation in degrees: 0, 90, 180 or 270). No file means no active display.
using System.Text.Json;
using Vanara.StandIn;
using static Vanara.PInvoke.Gdi32;

namespace Vanara.PInvoke;

public static class User32
{
    [Flags]
    public enum QDC : uint
    {
        QDC_ALL_PATHS = 0x1,
        QDC_ONLY_ACTIVE_PATHS = 0x2,
        QDC_DATABASE_CURRENT = 0x4
    }

    private sealed record Display(string? FriendlyName, string? DevicePath, bool Internal, int Rotation);

    private static List<Display> ReadDisplays()
    {
        var json = StandInPoll.ReadText(StandInPoll.PathOf("display", "displays.json"));
        return json is null ? [] : JsonSerializer.Deserialize<List<Display>>(json) ?? [];
    }

    public static Win32Error GetDisplayConfigBufferSizes(QDC flags, out uint numPathArrayElements, out uint numModeInfoArrayElements)
    {
        // The flags are ignored, so QDC_ALL_PATHS gives the same count as active paths, unlike
        // Windows, which counts inactive paths too.
        var count = (uint)ReadDisplays().Count;
        numPathArrayElements = count;
        numModeInfoArrayElements = count * 2; // a source and a target mode per path
        return Win32Error.ERROR_SUCCESS;
    }

    public static Win32Error QueryDisplayConfig(QDC flags, ref uint numPathArrayElements, DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements, DISPLAYCONFIG_MODE_INFO[] modeInfoArray, IntPtr currentTopologyId)
    {
        var displays = ReadDisplays();
        if (displays.Count > numPathArrayElements || displays.Count * 2 > numModeInfoArrayElements)
        {
            return Win32Error.ERROR_INSUFFICIENT_BUFFER;
        }

        for (var i = 0; i < displays.Count; i++)
        {
            pathArray[i].targetInfo = new DISPLAYCONFIG_PATH_TARGET_INFO
            {
                id = (uint)i,
                outputTechnology = TechnologyOf(displays[i]),
                rotation = displays[i].Rotation switch
                {
                    90 => DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_ROTATE90,
                    180 => DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_ROTATE180,
                    270 => DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_ROTATE270,
                    _ => DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_IDENTITY
                }
            };
            modeInfoArray[2 * i].id = modeInfoArray[2 * i + 1].id = (uint)i;
        }

        numPathArrayElements = (uint)displays.Count;
        numModeInfoArrayElements = (uint)displays.Count * 2;
        return Win32Error.ERROR_SUCCESS;
    }

    private static DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY TechnologyOf(Display d) => d.Internal
        ? DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL
        : DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HDMI;

    public static T DisplayConfigGetDeviceInfo<T>(LUID adapterId, uint id, DISPLAYCONFIG_DEVICE_INFO_TYPE type) where T : struct
    {
        var displays = ReadDisplays();
        if (type != DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME || typeof(T) != typeof(DISPLAYCONFIG_TARGET_DEVICE_NAME))
        {
            throw new NotSupportedException($"{type} for {typeof(T).Name}");
        }
        if (id >= displays.Count)
        {
            throw new ArgumentException("ERROR_INVALID_PARAMETER: no such target", nameof(id));
        }

        var d = displays[(int)id];
        object name = new DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            outputTechnology = TechnologyOf(d),
            monitorFriendlyDeviceName = d.FriendlyName ?? "",
            monitorDevicePath = d.DevicePath ?? ""
        };
        return (T)name;
    }

    private const uint ENUM_CURRENT_SETTINGS = unchecked((uint)-1);

    /// <summary>
    /// Fills a mode of "\\.\DISPLAYn" (the n-th display of the file): ENUM_CURRENT_SETTINGS gives its current
    /// mode; a mode index lists its one supported mode, 0, at the default orientation. False when there is none.
    /// </summary>
    public static bool EnumDisplaySettings(string lpszDeviceName, uint iModeNum, ref DEVMODE lpDevMode)
    {
        var displays = ReadDisplays();
        const string prefix = @"\\.\DISPLAY";
        if (!lpszDeviceName.StartsWith(prefix) || !int.TryParse(lpszDeviceName[prefix.Length..], out var n) || n < 1 || n > displays.Count ||
            iModeNum is not (0 or ENUM_CURRENT_SETTINGS))
        {
            return false;
        }

        // Only the orientation is set; the other DEVMODE fields keep what the caller passed,
        // whereas Windows fills size, frequency and position.
        lpDevMode.dmDisplayOrientation = iModeNum == 0 ? DMDO.DMDO_DEFAULT : displays[n - 1].Rotation switch
        {
            90 => DMDO.DMDO_90,
            180 => DMDO.DMDO_180,
            270 => DMDO.DMDO_270,
            _ => DMDO.DMDO_DEFAULT
        };
        return true;
    }
}
