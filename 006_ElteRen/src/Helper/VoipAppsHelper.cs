/*
 * Decides whether a process or app name belongs to a known VoIP app, using a case-insensitive
 * table from exe to app name. With the AllAppsAreVoipApps feature on, every exe and name counts.
 * Names are then derived from unknown exes by dropping the extension, and exes from names by
 * adding ".exe".
 */
using ElraBex.Helper;

namespace ElteRen.Helper;

public static class VoipAppsHelper
{
	private static Dictionary<string, string> VoipAppMap { get; } = new(StringComparer.InvariantCultureIgnoreCase)
	{
		{ "ms-teams.exe", "Teams" },
		{ "Teams.exe", "Teams" },
		{ "zoom.exe", "Zoom" },
		{ "Discord.exe", "Discord" },
		{ "CiscoCollabHost.exe", "WebEx" },
		{ "WhatsApp.exe", "WhatsApp" },
		{ "WeChat.exe", "WeChat" },
		{ "WeChatAppEx.exe", "WeChat" },
		{ "GoTo.exe", "GoTo" }
	};

	public static IReadOnlyDictionary<string, string> ReadOnlyVoipAppMap => VoipAppMap;

	/// <summary>
	/// Distinct app names, built once; a name shared by two exes appears once.
	/// </summary>
	public static List<string> VoipApps { get; } = VoipAppMap.Values.Distinct().ToList();

	public static bool IsVoipExe(string exePath)
	{
		if (FeatureToggles.IsFeatureEnabled(FeatureToggles.Feature.AllAppsAreVoipApps))
		{
			return true;
		}

		// Only the file name is compared, so a full path works.
		var exe = Path.GetFileName(exePath);
		return VoipAppMap.Keys.Contains(exe, StringComparer.InvariantCultureIgnoreCase);
	}

	public static bool IsVoipAppName(string appName)
	{
		if (FeatureToggles.IsFeatureEnabled(FeatureToggles.Feature.AllAppsAreVoipApps))
		{
			return true;
		}
		return VoipAppMap.Values.Contains(appName, StringComparer.InvariantCultureIgnoreCase);
	}

	public static string? ExeToAppName(string exeName)
	{
		var exe = VoipAppMap.GetValueOrDefault(exeName);
		if (exe is null && FeatureToggles.IsFeatureEnabled(FeatureToggles.Feature.AllAppsAreVoipApps))
		{
			//If CoOp is enabled return just the exe name and remove the exe postfix
			var lastIndex = exeName.LastIndexOf('.');
			// Example: "Notes.exe" gives "Notes", and a name without a dot is returned unchanged.
			return lastIndex < 0 ? exeName : exeName[..lastIndex];
		}
		return exe;
	}

	public static string? AppNameToExe(string appName)
	{
		// When several exes share the name, the first one met while enumerating is returned.
		foreach (var (key, value) in VoipAppMap)
		{
			if (appName.Equals(value, StringComparison.InvariantCultureIgnoreCase))
			{
				return key;
			}
		}

		//If CoOp is enabled add the exe to the app name
		if (FeatureToggles.IsFeatureEnabled(FeatureToggles.Feature.AllAppsAreVoipApps) && !appName.Contains(".exe"))
		{
			return appName + ".exe";
		}
		return null;
	}
}
