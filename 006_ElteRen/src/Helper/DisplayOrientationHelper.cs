/*
 * Reports and changes screen orientation. Reading asks the display-configuration API for active
 * paths and uses the rotation of the internal target. If there is no internal target, it falls
 * back to the DEVMODE of the GDI display devices, and any exception yields Landscape. Both
 * rotation sources become DisplayOrientation values, and unrecognized rotations become None.
 * Setting runs AudPos.exe with a numeric orientation code and checks the result code it prints.
 */
using System.Runtime.InteropServices;
using ElteRen.Models;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;
using Vanara.PInvoke;
using static Vanara.PInvoke.User32;
namespace ElteRen.Helper;

public static class DisplayOrientationHelper
{
	/// <summary>
	/// Passed with AUD_POS_EXE to RuntimeHelper.GetStdOutFromExe as the directory of the tool; it
	/// is the folder of the executing assembly.
	/// </summary>
	private static readonly string WorkingDirectory = Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location)?.FullName!;
	private const string AUD_POS_EXE = "AudPos.exe";
	/// <summary>
	/// Win32's ENUM_CURRENT_SETTINGS (0xFFFFFFFF) makes EnumDisplaySettings return the mode
	/// currently in use rather than a stored mode.
	/// </summary>
	private const uint ENUM_CURRENT_SETTINGS = unchecked((uint)-1);

	/// <summary>
	/// Codes passed as the "-o" argument to AudPos.exe. None has no entry, so SetOrientation
	/// rejects it.
	/// </summary>
	private static readonly Dictionary<DisplayOrientation, int> OrientationToIntMap = new()
	{
		{ DisplayOrientation.Landscape, 0 },
		{ DisplayOrientation.PortraitFlipped, 1 },
		{ DisplayOrientation.LandscapeFlipped, 2 },
		{ DisplayOrientation.Portrait, 3 }
	};

	public static DisplayOrientation GetDisplayOrientation()
	{
		try
		{
			// An integrated display wins. A null result, from no active paths or no internal
			// target, moves on to the DEVMODE query.
			return GetIntegratedDisplayOrientation() ?? GetDisplayOrientationDevMode();
		}
		catch (Exception e)
		{
			LogHelper.Logger.LogError("Exception during querying display orientation: {e}", e.ToString());
			return DisplayOrientation.Landscape;
		}
	}

	/// <summary>
	/// Return the orientation of the integrated display, if there is one.
	/// </summary>
	/// <returns>The integrated display's orientation, or null if none was found</returns>
	public static DisplayOrientation? GetIntegratedDisplayOrientation()
		=> GetIntegratedDisplayInfo()?.Orientation;
	private static DisplayInfo? GetIntegratedDisplayInfo()
	{
		List<DisplayInfo> displayInfos = GetDisplayInfos();
		return displayInfos.Count != 0 ? displayInfos.FirstOrDefault(info => info.IntegratedDisplay) : null;
	}

	private sealed class DisplayInfo
	{
		public string Path { get; }
		public string FriendlyName { get; }
		public Vanara.PInvoke.Gdi32.DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY OutputTechnology { get; }
		public DisplayOrientation Orientation { get; }
		public bool IntegratedDisplay { get; }

		/// <summary>
		/// Name and output technology come from a lookup by the path's adapter id and target id,
		/// while the rotation comes straight from the path.
		/// </summary>
		public DisplayInfo(Vanara.PInvoke.Gdi32.DISPLAYCONFIG_PATH_INFO pathInfo)
		{
			Vanara.PInvoke.Gdi32.DISPLAYCONFIG_TARGET_DEVICE_NAME targetDeviceName = DisplayConfigGetDeviceInfo<Vanara.PInvoke.Gdi32.DISPLAYCONFIG_TARGET_DEVICE_NAME>(pathInfo.targetInfo.adapterId, pathInfo.targetInfo.id, Vanara.PInvoke.Gdi32.DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME);
			Path = targetDeviceName.monitorDevicePath;
			FriendlyName = targetDeviceName.monitorFriendlyDeviceName;
			OutputTechnology = targetDeviceName.outputTechnology;
			Orientation = RotationToDisplayOrientation(pathInfo.targetInfo.rotation);
			IntegratedDisplay = targetDeviceName.outputTechnology == Vanara.PInvoke.Gdi32.DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL;
		}

		private static DisplayOrientation RotationToDisplayOrientation(Vanara.PInvoke.Gdi32.DISPLAYCONFIG_ROTATION rotation) => rotation switch
		{
			Vanara.PInvoke.Gdi32.DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_IDENTITY => DisplayOrientation.Landscape,
			Vanara.PInvoke.Gdi32.DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_ROTATE90 => DisplayOrientation.Portrait,
			Vanara.PInvoke.Gdi32.DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_ROTATE180 => DisplayOrientation.LandscapeFlipped,
			Vanara.PInvoke.Gdi32.DISPLAYCONFIG_ROTATION.DISPLAYCONFIG_ROTATION_ROTATE270 => DisplayOrientation.PortraitFlipped,
			_ => DisplayOrientation.None
		};
	}

	private static List<DisplayInfo> GetDisplayInfos()
	{
		// Two-step query: sizes first, then QueryDisplayConfig fills arrays of that size. A failed
		// call or zero paths or modes is logged and gives an empty list, which callers see as no
		// integrated display.
		Vanara.PInvoke.Win32Error error = GetDisplayConfigBufferSizes(QDC.QDC_ONLY_ACTIVE_PATHS, out uint pathCount, out uint modeCount);
		if (error != Vanara.PInvoke.Win32Error.ERROR_SUCCESS || modeCount == 0 || pathCount == 0)
		{
			LogHelper.Logger.LogError("GetDisplayConfigBufferSizes failed with error: {error}, modeCount: {modeCount}, pathCount: {pathCount}", error, modeCount, pathCount);
			return new List<DisplayInfo>();
		}

		var displayConfigs = new Vanara.PInvoke.Gdi32.DISPLAYCONFIG_PATH_INFO[pathCount];
		var displayModes = new Vanara.PInvoke.Gdi32.DISPLAYCONFIG_MODE_INFO[modeCount];
		error = QueryDisplayConfig(QDC.QDC_ONLY_ACTIVE_PATHS, ref pathCount, displayConfigs, ref modeCount, displayModes, IntPtr.Zero);
		if (error != Vanara.PInvoke.Win32Error.ERROR_SUCCESS)
		{
			LogHelper.Logger.LogError("QueryDisplayConfig failed with error: {error}", error);
			return new List<DisplayInfo>();
		}

		var returnResults = new List<DisplayInfo>();

		// pathCount was passed by ref, so the loop uses the count QueryDisplayConfig wrote back
		// rather than the allocated length.
		for (var i = 0; i < pathCount; i++)
		{
			var info = new DisplayInfo(displayConfigs[i]);
			returnResults.Add(info);
		}

		return returnResults;
	}

	/// <summary>
	/// Return display orientation stored in dev mode
	/// </summary>
	/// <returns>The display orientation</returns>
	public static DisplayOrientation GetDisplayOrientationDevMode()
	{
		var dm = new Vanara.PInvoke.DEVMODE { dmSize = (ushort)Marshal.SizeOf(default(Vanara.PInvoke.DEVMODE)) };

		int i = 1;
		Vanara.PInvoke.DMDO value = Vanara.PInvoke.DMDO.DMDO_DEFAULT;
		// Walks DISPLAY1, DISPLAY2 and so on. Example: with one display rotated 90°, the first
		// pass gives DMDO_90 and DISPLAY2 fails, so the result is Portrait. If DISPLAY2 exists,
		// the second pass resets to DMDO_DEFAULT, giving Landscape, and no display at all also
		// gives Landscape.
		while (EnumDisplaySettings($"\\\\.\\DISPLAY{i}", ENUM_CURRENT_SETTINGS, ref dm))
		{
			if (i > 1)
			{
				value = Vanara.PInvoke.DMDO.DMDO_DEFAULT; // Orientation is expected to be the same for both displays
				break;
			}
			
			value = dm.dmDisplayOrientation;
			i++;
		}

		return DmdoToDisplayOrientation(value);
	}

	private static DisplayOrientation DmdoToDisplayOrientation(Vanara.PInvoke.DMDO value)
	{
		return value switch
		{
			Vanara.PInvoke.DMDO.DMDO_DEFAULT => DisplayOrientation.Landscape,
			Vanara.PInvoke.DMDO.DMDO_90 => DisplayOrientation.Portrait,
			Vanara.PInvoke.DMDO.DMDO_180 => DisplayOrientation.LandscapeFlipped,
			Vanara.PInvoke.DMDO.DMDO_270 => DisplayOrientation.PortraitFlipped,
			_ => DisplayOrientation.None
		};
	}

	public static void SetOrientation(DisplayOrientation displayOrientation)
	{
		// Only the four mapped orientations pass; anything else throws before the tool is run.
		if (!OrientationToIntMap.TryGetValue(displayOrientation, out int intVal))
		{
			throw new InvalidOperationException($"Unsupported orientation value: {displayOrientation}");
		}

		var strVal = intVal.ToString();
		// Example: Portrait maps to 3, so the tool runs with "-publish -o 3".
		string output = RuntimeHelper.GetStdOutFromExe(WorkingDirectory, AUD_POS_EXE, "-publish", "-o", strVal);
		// Success needs "returned" in the output with the text following it, trimmed, equal to
		// "0x00000000". Any other output, including output with no "returned", throws with the
		// full output in the message.
		string[] tokens = output.Split("returned", StringSplitOptions.None);
		if (tokens.Length < 2 || tokens[1].Trim() != "0x00000000")
		{
			throw new InvalidOperationException("Error occurred running AudPos.exe: " + output);
		}

		LogHelper.Logger.LogInformation("AudPos.exe set posture to {posture}",
			displayOrientation);
	}
}
