// Stand-in for NAudio.Wasapi 2.2.1's audio session API (AudioSessionManager, SessionCollection,
// AudioSessionControl, SimpleAudioVolume, IAudioSessionEventsHandler): the sessions of each endpoint in
// $STANDIN_HOME/audio/endpoints.json; session mute and volume are written back to it.
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.StandIn;
using static NAudio.StandIn.AudioState;

namespace NAudio.CoreAudioApi
{
    /// <summary>Sessions are a snapshot taken by RefreshSessions (as the Windows session enumerator is).</summary>
    public class AudioSessionManager : IDisposable
    {
        public delegate void SessionCreatedDelegate(object sender, IAudioSessionControl newSession);

        private SessionCreatedDelegate? _created;

        internal AudioSessionManager(string deviceId)
        {
            DeviceId = deviceId;
            RefreshSessions();
        }

        internal string DeviceId { get; }

        public SessionCollection Sessions { get; private set; } = null!;

        public void RefreshSessions()
        {
            var endpoint = Find(Read(), DeviceId) ?? throw NotFound(DeviceId);
            Sessions = new SessionCollection(List(endpoint, "sessions")
                .Select(s => new AudioSessionControl(new StandInSessionControl(DeviceId, SessionId(endpoint, s)))).ToList());
        }

        public event SessionCreatedDelegate? OnSessionCreated
        {
            add { _created += value; Subscribe(this); }
            remove { _created -= value; if (_created == null) Unsubscribe(this); }
        }

        internal void RaiseCreated(IAudioSessionControl session) => _created?.Invoke(this, session);

        public void Dispose()
        {
            _created = null;
            Unsubscribe(this);
        }
    }

    public class SessionCollection
    {
        private readonly List<AudioSessionControl> _sessions;
        internal SessionCollection(List<AudioSessionControl> sessions) => _sessions = sessions;
        public AudioSessionControl this[int index] => _sessions[index];
        public int Count => _sessions.Count;
    }

    public class AudioSessionControl : IDisposable
    {
        private readonly StandInSessionControl _control;
        private readonly List<SessionEventSink> _sinks = new();

        /// <summary>
        /// Only a StandInSessionControl is accepted. Any other IAudioSessionControl throws
        /// InvalidCastException here, unlike NAudio, which wraps any implementation.
        /// </summary>
        public AudioSessionControl(IAudioSessionControl audioSessionControl) => _control = (StandInSessionControl)audioSessionControl;

        private JsonObject? Node => FindSession(Find(Read(), _control.DeviceId), _control.SessionId);
        private JsonObject Endpoint => Find(Read(), _control.DeviceId) ?? throw NotFound(_control.DeviceId);

        public AudioMeterInformation AudioMeterInformation => new(_control.DeviceId, _control.SessionId);
        public SimpleAudioVolume SimpleAudioVolume => new(_control.DeviceId, _control.SessionId);
        public AudioSessionState State => SessionState(Node);
        public string DisplayName => Str(Node, "displayName");
        public string GetSessionIdentifier => Node is { } s ? SessionIdentifier(Endpoint, s) : throw NotFound(_control.SessionId);
        public string GetSessionInstanceIdentifier => _control.SessionId;
        public uint GetProcessID => (uint)Num(Node ?? throw NotFound(_control.SessionId), "pid", 0);
        public bool IsSystemSoundsSession => GetProcessID == 0;

        public void RegisterEventClient(IAudioSessionEventsHandler eventClient)
        {
            var sink = new SessionEventSink(_control.DeviceId, _control.SessionId, eventClient);
            _sinks.Add(sink);
            Subscribe(sink);
        }

        public void UnRegisterEventClient(IAudioSessionEventsHandler eventClient)
        {
            foreach (var sink in _sinks.Where(s => s.Handler == eventClient).ToList())
            {
                _sinks.Remove(sink);
                Unsubscribe(sink);
            }
        }

        public void Dispose() => _sinks.ToList().ForEach(s => UnRegisterEventClient(s.Handler));
    }

    public class SimpleAudioVolume : IDisposable
    {
        private readonly string _deviceId, _sessionId;

        internal SimpleAudioVolume(string deviceId, string sessionId)
        {
            _deviceId = deviceId;
            _sessionId = sessionId;
        }

        private JsonObject Node => FindSession(Find(Read(), _deviceId), _sessionId) ?? throw NotFound(_sessionId);

        private void Set(string field, JsonNode value) =>
            Update(root => (FindSession(Find(root, _deviceId), _sessionId) ?? throw NotFound(_sessionId))[field] = value);

        public float Volume
        {
            get => (float)Num(Node, "volume", 1);
            // Values outside 0 to 1 are clamped here, whereas NAudio throws
            // ArgumentOutOfRangeException for them.
            set => Set("volume", Math.Clamp(value, 0f, 1f));
        }

        public bool Mute
        {
            get => Bool(Node, "mute");
            set => Set("mute", value);
        }

        public void Dispose() { }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public enum AudioSessionState { AudioSessionStateInactive, AudioSessionStateActive, AudioSessionStateExpired }

    public enum AudioSessionDisconnectReason
    {
        DisconnectReasonDeviceRemoval, DisconnectReasonServerShutdown, DisconnectReasonFormatChanged,
        DisconnectReasonSessionLogoff, DisconnectReasonSessionDisconnected, DisconnectReasonExclusiveModeOverride
    }

    public interface IAudioSessionControl
    {
        int GetState(out AudioSessionState state);
    }

    public interface IAudioSessionEventsHandler
    {
        void OnVolumeChanged(float volume, bool isMuted);
        void OnDisplayNameChanged(string displayName);
        void OnIconPathChanged(string iconPath);
        void OnChannelVolumeChanged(uint channelCount, IntPtr newVolumes, uint channelIndex);
        void OnGroupingParamChanged(ref Guid groupingId);
        void OnStateChanged(AudioSessionState state);
        void OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason);
    }
}

namespace NAudio.StandIn
{
    /// <summary>The IAudioSessionControl of one session of one endpoint of the state file.</summary>
    internal sealed class StandInSessionControl(string deviceId, string sessionId) : IAudioSessionControl
    {
        public string DeviceId { get; } = deviceId;
        public string SessionId { get; } = sessionId;

        public int GetState(out AudioSessionState state)
        {
            state = SessionState(FindSession(Find(Read(), DeviceId), SessionId));
            return 0;
        }
    }
}
