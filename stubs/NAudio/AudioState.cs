// Stand-in support (no NAudio counterpart): the Core Audio endpoint state kept in
// $STANDIN_HOME/audio/endpoints.json, and the poller that turns edits of that file into the
// IMMNotificationClient, endpoint-volume and audio-session callbacks Windows would raise.
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.StandIn;

internal static class AudioState
{
    private static readonly object Gate = new();
    private static readonly List<object> Subscribers = new();
    private static Thread? _poller;
    private static string? _lastPath, _lastText;
    private static JsonObject? _last;

    public static string Home => global::StandIn.StandInHome.Root;

    public static string FilePath => Path.Combine(Home, "audio", "endpoints.json");

    public static string Sanitize(string id) => global::StandIn.StandInHome.Sanitize(id);

    public static COMException NotFound(string what) => new($"Element not found: {what}", unchecked((int)0x80070490));

    private static string? ReadText()
    {
        for (var i = 0; ; i++)
        {
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; }
            catch (IOException) when (i < 20) { Thread.Sleep(20); }
        }
    }

    private static JsonObject Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject { ["endpoints"] = new JsonArray() };
        return JsonNode.Parse(text, null, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }) as JsonObject
               ?? new JsonObject();
    }

    /// <summary>Reads the state; a file caught half-written by a hand edit is read again.</summary>
    public static JsonObject Read()
    {
        for (var i = 0; ; i++)
        {
            try
            {
                lock (Gate)
                {
                    var text = ReadText();
                    if (text is { Length: 0 } && i < 10) throw new JsonException("empty");
                    return Parse(text);
                }
            }
            catch (JsonException) when (i < 10) { Thread.Sleep(10); }
        }
    }

    /// <summary>Read-modify-write of the state file (temp file and move, so readers never see half a file).</summary>
    public static void Update(Action<JsonObject> change)
    {
        lock (Gate)
        {
            var root = Read();
            change(root);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tmp = $"{FilePath}.{Environment.ProcessId}.tmp";
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, true);
        }
    }

    public static IEnumerable<JsonObject> List(JsonObject root, string name) => (root[name] as JsonArray ?? []).OfType<JsonObject>();

    public static JsonObject? Find(JsonObject root, string id) =>
        List(root, "endpoints").Concat(List(root, "adapters")).FirstOrDefault(e => string.Equals((string?)e["id"], id, StringComparison.OrdinalIgnoreCase));

    public static JsonObject? FindSession(JsonObject? endpoint, string sessionId) =>
        endpoint == null ? null : List(endpoint, "sessions").FirstOrDefault(s => SessionId(endpoint, s) == sessionId);

    public static string Str(JsonNode? node, string name, string fallback = "") => node?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;

    public static double Num(JsonNode? node, string name, double fallback) => node?[name] is JsonValue v && v.TryGetValue<double>(out var d) ? d : fallback;

    public static bool Bool(JsonNode? node, string name) => node?[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public static T Enum<T>(JsonNode? node, string name, T fallback) where T : struct, System.Enum =>
        System.Enum.TryParse<T>(Str(node, name), true, out var value) ? value : fallback;

    public static DeviceState State(JsonNode? endpoint) => Enum(endpoint, "state", DeviceState.Active);

    public static DataFlow Flow(JsonNode? endpoint) => Enum(endpoint, "flow", DataFlow.Render);

    public static AudioSessionState SessionState(JsonNode? session) =>
        session == null ? AudioSessionState.AudioSessionStateExpired
        : System.Enum.TryParse<AudioSessionState>("AudioSessionState" + Str(session, "state", "Active"), true, out var s) ? s : AudioSessionState.AudioSessionStateActive;

    public static string ExePath(JsonNode session) => Str(session, "path", @"\Device\HarddiskVolume3\Program Files\" + Str(session, "exe"));

    /// <summary>Windows' form: "{endpoint}|{exe path}%b{guid}".</summary>
    public static string SessionIdentifier(JsonNode endpoint, JsonNode session) =>
        $"{Str(endpoint, "id")}|{ExePath(session)}%b{{00000000-0000-0000-0000-000000000000}}";

    public static string SessionId(JsonNode endpoint, JsonNode session) =>
        Str(session, "id", $"{SessionIdentifier(endpoint, session)}|1%b{Num(session, "pid", 0)}");

    public static bool IsDefault(JsonObject endpoint, Role role) =>
        (endpoint["default"] as JsonArray ?? []).Any(r => string.Equals(r?.GetValue<string>(), role.ToString(), StringComparison.OrdinalIgnoreCase));

    public static JsonObject? Default(JsonObject root, DataFlow flow, Role role) =>
        List(root, "endpoints").FirstOrDefault(e => Flow(e) == flow && State(e) == DeviceState.Active && IsDefault(e, role));

    // ---- change notifications -------------------------------------------------------------

    public static void Subscribe(object subscriber)
    {
        lock (Subscribers)
        {
            if (!Subscribers.Contains(subscriber)) Subscribers.Add(subscriber);
            lock (Gate)
            {
                // A new STANDIN_HOME is a new machine: its changes count from the first subscription.
                if (_lastPath != FilePath) { _lastPath = FilePath; _lastText = ReadText(); _last = Parse(_lastText); }
            }
            if (_poller != null) return;
            _poller = new Thread(Poll) { IsBackground = true, Name = "Core Audio stand-in poller" };
            _poller.Start();
        }
    }

    public static void Unsubscribe(object subscriber)
    {
        lock (Subscribers) Subscribers.Remove(subscriber);
    }

    private static void Poll()
    {
        while (true)
        {
            Thread.Sleep(100);
            try { Check(); } catch (Exception) { /* a half-written or invalid file is read again next time */ }
        }
    }

    private static void Check()
    {
        string path;
        string? text;
        JsonObject now, before;
        lock (Gate)
        {
            path = FilePath;
            text = ReadText();
            if (path == _lastPath && text == _lastText) return;
            now = Parse(text);
            before = path == _lastPath ? _last! : now; // a new STANDIN_HOME is a new machine: nothing "changed"
            _lastPath = path; _lastText = text; _last = now;
        }

        object[] subscribers;
        lock (Subscribers) subscribers = Subscribers.ToArray();
        foreach (var subscriber in subscribers)
        {
            try { Notify(subscriber, before, now); } catch (Exception) { /* a failing sink does not stop the others */ }
        }

        // Windows creates a session inactive and then starts it: a session that appears active also
        // reports that state to the handlers registered when it was created.
        lock (Subscribers) subscribers = Subscribers.ToArray();
        foreach (var sink in subscribers.OfType<SessionEventSink>())
        {
            var session = FindSession(Find(now, sink.DeviceId), sink.SessionId);
            if (FindSession(Find(before, sink.DeviceId), sink.SessionId) == null && SessionState(session) == AudioSessionState.AudioSessionStateActive)
            {
                try { sink.Handler.OnStateChanged(AudioSessionState.AudioSessionStateActive); } catch (Exception) { /* as above */ }
            }
        }
    }

    private static readonly (string Field, PropertyKey Key)[] WatchedProperties =
    [
        ("name", PropertyKeys.PKEY_Device_FriendlyName), ("interfaceName", PropertyKeys.PKEY_DeviceInterface_FriendlyName),
        ("formFactor", PropertyKeys.PKEY_AudioEndpoint_FormFactor), ("interfaceKey", PropertyKeys.PKEY_Device_InterfaceKey),
        ("sampleRate", PropertyKeys.PKEY_AudioEngine_DeviceFormat), ("channels", PropertyKeys.PKEY_AudioEngine_DeviceFormat),
    ];

    private static void Notify(object subscriber, JsonObject before, JsonObject now)
    {
        switch (subscriber)
        {
            case IMMNotificationClient client:
                var oldIds = List(before, "endpoints").Select(e => Str(e, "id")).ToList();
                foreach (var e in List(now, "endpoints"))
                {
                    var id = Str(e, "id");
                    var old = Find(before, id);
                    if (old == null) { client.OnDeviceAdded(id); continue; }
                    if (State(old) != State(e)) client.OnDeviceStateChanged(id, State(e));
                    foreach (var key in WatchedProperties.Where(p => old[p.Field]?.ToJsonString() != e[p.Field]?.ToJsonString()).Select(p => p.Key).Distinct())
                        client.OnPropertyValueChanged(id, key);
                }
                foreach (var id in oldIds.Where(id => Find(now, id) == null)) client.OnDeviceRemoved(id);
                foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
                foreach (var role in new[] { Role.Console, Role.Multimedia, Role.Communications })
                {
                    var newDefault = Default(now, flow, role);
                    // When no active default remains for a flow and role, this stub raises
                    // nothing, whereas Windows calls OnDefaultDeviceChanged with a null device ID.
                    if (newDefault != null && Str(Default(before, flow, role), "id") != Str(newDefault, "id"))
                        client.OnDefaultDeviceChanged(flow, role, Str(newDefault, "id"));
                }
                break;
            case AudioEndpointVolume volume:
                JsonObject? o = Find(before, volume.DeviceId), n = Find(now, volume.DeviceId);
                if (n != null && (o == null || Num(o, "volume", 1) != Num(n, "volume", 1) || Bool(o, "mute") != Bool(n, "mute")))
                    volume.Raise(n);
                break;
            case AudioSessionManager manager:
                var endpoint = Find(now, manager.DeviceId);
                if (endpoint == null) break;
                foreach (var s in List(endpoint, "sessions"))
                    if (FindSession(Find(before, manager.DeviceId), SessionId(endpoint, s)) == null)
                        manager.RaiseCreated(new StandInSessionControl(manager.DeviceId, SessionId(endpoint, s)));
                break;
            case SessionEventSink sink:
                JsonObject? os = FindSession(Find(before, sink.DeviceId), sink.SessionId), ns = FindSession(Find(now, sink.DeviceId), sink.SessionId);
                if (SessionState(os) != SessionState(ns)) sink.Handler.OnStateChanged(SessionState(ns));
                if (ns != null && (os == null || Num(os, "volume", 1) != Num(ns, "volume", 1) || Bool(os, "mute") != Bool(ns, "mute")))
                    sink.Handler.OnVolumeChanged((float)Num(ns, "volume", 1), Bool(ns, "mute"));
                break;
        }
    }
}

/// <summary>An IAudioSessionEventsHandler registered on one session.</summary>
internal sealed record SessionEventSink(string DeviceId, string SessionId, IAudioSessionEventsHandler Handler);
