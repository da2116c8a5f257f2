/*
 * Finds the user of the active Terminal Services session: sessions on the local server are
 * enumerated, and the first one whose connect state is WTSActive gives the user name.
 */
using Vanara.PInvoke;
using static Vanara.PInvoke.WTSApi32;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;
namespace ElteRen.Helper;

public static class UserHelper
{
	/// <summary>
	/// Get the active session(user) of the system (win xp>)
	/// </summary>
	/// <returns>The active user's name, or null if no active session was found</returns>
	public static string? GetActiveUser()
	{
		WTSEnumerateSessions(WTS_CURRENT_SERVER, 0, 1, out SafeWTSMemoryHandle sessions, out uint sessionsLen);

		// The returned memory handle is read as an array of sessionsLen session records, and only
		// their ids are used.
		foreach (uint sessionId in sessions.ToArray<WTS_SESSION_INFO>((int)sessionsLen).Select(s => s.SessionId))
		{
			WTS_CONNECTSTATE_CLASS? state = GetSessionState(sessionId);
			if (state is WTS_CONNECTSTATE_CLASS.WTSActive)
			{
				string? username = GetUserName(sessionId);
				LogHelper.Logger.LogTrace("Active user found: {user}, env user: {eu}", username, Environment.UserName);
				// Returns at the first active session, even if its name lookup gave null.
				return username;
			}
		}

		return null;
	}

	/// <summary>
	/// Both query helpers give null when the query fails or returns a zero-length buffer.
	/// </summary>
	private static string? GetUserName(uint sessionId)
		=> WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, WTS_INFO_CLASS.WTSUserName, out SafeWTSMemoryHandle buffer, out uint len)
		   && len != 0
			? buffer.ToStructure<string>(len)
			: null;

	private static WTS_CONNECTSTATE_CLASS? GetSessionState(uint sessionId)
		=> WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, WTS_INFO_CLASS.WTSConnectState, out SafeWTSMemoryHandle buffer, out uint len)
		   && len != 0
			? buffer.ToStructure<WTS_CONNECTSTATE_CLASS>(len)
			: null;
}
