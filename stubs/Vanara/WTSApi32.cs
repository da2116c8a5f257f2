// Stand-in for Vanara.PInvoke.WTSApi32 (Remote Desktop Services session queries), which NuGet does not
// serve here. Sessions come from $STANDIN_HOME/wts/sessions.json:
// [{"SessionId":1,"UserName":"alice","State":"WTSActive"}, ...] (State: a WTS_CONNECTSTATE_CLASS name).
using System.Text.Json;
using Vanara.StandIn;

namespace Vanara.PInvoke;

public static class WTSApi32
{
    public static readonly HWTSSERVER WTS_CURRENT_SERVER = default;
    public static readonly HWTSSERVER WTS_CURRENT_SERVER_HANDLE = default;

    public struct HWTSSERVER { public IntPtr Handle; }

    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive, WTSConnected, WTSConnectQuery, WTSShadow, WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit
    }

    public enum WTS_INFO_CLASS
    {
        WTSInitialProgram, WTSApplicationName, WTSWorkingDirectory, WTSOEMId, WTSSessionId, WTSUserName,
        WTSWinStationName, WTSDomainName, WTSConnectState
    }

    public struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public string pWinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }

    /// <summary>Holds what the call returned; ToArray/ToStructure read it back as the real handle's memory would.</summary>
    public sealed class SafeWTSMemoryHandle : IDisposable
    {
        private readonly object? _value;
        internal SafeWTSMemoryHandle(object? value) => _value = value;
        public T[] ToArray<T>(int count) => ((T[]?)_value ?? []).Take(count).ToArray();
        public T ToStructure<T>(uint allocatedBytes) => (T)_value!;
        public void Dispose() { }
    }

    private sealed record Session(uint SessionId, string? UserName, string? State);

    private static List<Session> ReadSessions()
    {
        var json = StandInPoll.ReadText(StandInPoll.PathOf("wts", "sessions.json"));
        return json is null ? [] : JsonSerializer.Deserialize<List<Session>>(json) ?? [];
    }

    private static WTS_CONNECTSTATE_CLASS StateOf(Session s) =>
        Enum.TryParse(s.State, out WTS_CONNECTSTATE_CLASS state) ? state : WTS_CONNECTSTATE_CLASS.WTSDisconnected;

    public static bool WTSEnumerateSessions(HWTSSERVER hServer, uint Reserved, uint Version, out SafeWTSMemoryHandle ppSessionInfo, out uint pCount)
    {
        // Every session gets the station name "Console" and hServer is ignored; Windows reports
        // each session's own station name from the given server.
        var sessions = ReadSessions()
            .Select(s => new WTS_SESSION_INFO { SessionId = s.SessionId, pWinStationName = "Console", State = StateOf(s) })
            .ToArray();
        ppSessionInfo = new SafeWTSMemoryHandle(sessions);
        pCount = (uint)sessions.Length;
        return true;
    }

    public static bool WTSQuerySessionInformation(HWTSSERVER hServer, uint SessionId, WTS_INFO_CLASS WTSInfoClass, out SafeWTSMemoryHandle ppBuffer, out uint pBytesReturned)
    {
        var session = ReadSessions().FirstOrDefault(s => s.SessionId == SessionId);
        object? value = session is null ? null : WTSInfoClass switch
        {
            WTS_INFO_CLASS.WTSUserName => session.UserName ?? "",
            WTS_INFO_CLASS.WTSConnectState => StateOf(session),
            WTS_INFO_CLASS.WTSSessionId => session.SessionId,
            _ => null
        };
        ppBuffer = new SafeWTSMemoryHandle(value);
        pBytesReturned = value switch { string s => (uint)(s.Length + 1) * 2, null => 0u, _ => 4u };
        return value is not null;
    }
}
