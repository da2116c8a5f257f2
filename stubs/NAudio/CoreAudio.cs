// Stand-in for NAudio.Wasapi 2.2.1's Core Audio device layer (MMDeviceEnumerator, MMDevice, property
// store, endpoint volume, meters, device topology, IMMNotificationClient): endpoints are read from
// $STANDIN_HOME/audio/endpoints.json on every call; volume and mute are written back to it.
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.StandIn;
using NAudio.Wasapi.CoreAudioApi;
using static NAudio.StandIn.AudioState;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public struct PropertyKey
    {
        public Guid formatId;
        public int propertyId;

        public PropertyKey(Guid formatId, int propertyId)
        {
            this.formatId = formatId;
            this.propertyId = propertyId;
        }
    }

    public static class PropertyKeys
    {
        public static readonly PropertyKey PKEY_DeviceInterface_FriendlyName = new(new Guid(0x026e516e, 0xb814, 0x414b, 0x83, 0xcd, 0x85, 0x6d, 0x6f, 0xef, 0x48, 0x22), 2);
        public static readonly PropertyKey PKEY_AudioEndpoint_FormFactor = new(new Guid(0x1da5d803, 0xd492, 0x4edd, 0x8c, 0x23, 0xe0, 0xc0, 0xff, 0xee, 0x7f, 0x0e), 0);
        public static readonly PropertyKey PKEY_AudioEngine_DeviceFormat = new(new Guid(0xf19f064d, 0x82c, 0x4e27, 0xbc, 0x73, 0x68, 0x82, 0xa1, 0xbb, 0x8e, 0x4c), 0);
        public static readonly PropertyKey PKEY_Device_FriendlyName = new(new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0), 14);
        public static readonly PropertyKey PKEY_Device_InterfaceKey = new(new Guid(0x233164c8, 0x1b2c, 0x4c7d, 0xbc, 0x68, 0xb6, 0x71, 0x68, 0x7a, 0x25, 0x67), 1);
        public static readonly PropertyKey PKEY_Device_InstanceId = new(new Guid(0x78c34fc8, 0x104a, 0x4aca, 0x9e, 0xa4, 0x52, 0x4d, 0x52, 0x99, 0x6e, 0x57), 256);
    }

    public class PropertyStoreProperty
    {
        internal PropertyStoreProperty(PropertyKey key, object value) { Key = key; Value = value; }
        public PropertyKey Key { get; }
        public object Value { get; }
    }

    /// <summary>The endpoint's property store; a property the state file leaves out is absent, as on Windows.</summary>
    public class PropertyStore
    {
        private static readonly string[] FormFactors =
            ["RemoteNetworkDevice", "Speakers", "LineLevel", "Headphones", "Microphone", "Headset", "Handset",
             "UnknownDigitalPassthrough", "SPDIF", "DigitalAudioDisplayDevice", "UnknownFormFactor"];
        private readonly List<PropertyStoreProperty> _properties = new();

        internal PropertyStore(JsonObject device)
        {
            void Add(PropertyKey key, string field, Func<JsonNode, object> convert)
            {
                if (device[field] is { } node) _properties.Add(new PropertyStoreProperty(key, convert(node)));
            }
            Add(PropertyKeys.PKEY_Device_FriendlyName, "name", n => n.GetValue<string>());
            Add(PropertyKeys.PKEY_DeviceInterface_FriendlyName, "interfaceName", n => n.GetValue<string>());
            Add(PropertyKeys.PKEY_Device_InterfaceKey, "interfaceKey", n => n.GetValue<string>());
            Add(PropertyKeys.PKEY_Device_InstanceId, "instancePath", n => n.GetValue<string>());
            Add(PropertyKeys.PKEY_AudioEndpoint_FormFactor, "formFactor", n => n.GetValueKind() == System.Text.Json.JsonValueKind.Number
                ? n.GetValue<uint>() : (uint)Array.FindIndex(FormFactors, f => f.Equals(n.GetValue<string>(), StringComparison.OrdinalIgnoreCase)));
        }

        public int Count => _properties.Count;
        public PropertyStoreProperty this[int index] => _properties[index];
        public bool Contains(PropertyKey key) => this[key] != null;
        public PropertyStoreProperty? this[PropertyKey key] => _properties.FirstOrDefault(p => p.Key.Equals(key));
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> _devices;
        internal MMDeviceCollection(List<MMDevice> devices) => _devices = devices;
        public int Count => _devices.Count;
        public MMDevice this[int index] => _devices[index];
        public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private readonly List<IMMNotificationClient> _clients = new();

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
            new(List(Read(), "endpoints")
                .Where(e => (dataFlow == DataFlow.All || Flow(e) == dataFlow) && (State(e) & dwStateMask) != 0)
                .Select(e => new MMDevice(Str(e, "id"))).ToList());

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            Default(Read(), dataFlow, role) is { } e ? new MMDevice(Str(e, "id")) : throw NotFound($"default {dataFlow} {role} endpoint");

        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => Default(Read(), dataFlow, role) != null;

        public MMDevice GetDevice(string id) => Find(Read(), id) is { } e ? new MMDevice(Str(e, "id")) : throw NotFound(id);

        /// <summary>
        /// Always returns 0 (S_OK) in this stub, while NAudio returns the HRESULT that Windows
        /// gives for the registration.
        /// </summary>
        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            _clients.Add(client);
            Subscribe(client);
            return 0;
        }

        public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            _clients.Remove(client);
            Unsubscribe(client);
            return 0;
        }

        public void Dispose() => _clients.ToList().ForEach(c => UnregisterEndpointNotificationCallback(c));
    }

    public class MMDevice : IDisposable
    {
        private AudioEndpointVolume? _volume;
        private AudioSessionManager? _sessionManager;

        internal MMDevice(string id) => ID = id;

        private JsonObject Node => Find(Read(), ID) ?? throw NotFound(ID);

        public string ID { get; }
        public string FriendlyName => Str(Node, "name");
        public string DeviceFriendlyName => Str(Node, "interfaceName");
        public string InstanceId => Str(Node, "instancePath");
        public DataFlow DataFlow => Flow(Node);
        public DeviceState State => AudioState.State(Node);
        public PropertyStore Properties => new(Node);
        public AudioEndpointVolume AudioEndpointVolume => _volume ??= new AudioEndpointVolume(ID);
        public AudioSessionManager AudioSessionManager => _sessionManager ??= new AudioSessionManager(ID);
        public AudioMeterInformation AudioMeterInformation => new(ID, null);
        public DeviceTopology DeviceTopology => new(ID);
        public AudioClient AudioClient => new(ID);

        public override string ToString() => FriendlyName;

        public void Dispose()
        {
            _volume?.Dispose();
            _sessionManager?.Dispose();
        }
    }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class AudioVolumeNotificationData
    {
        public AudioVolumeNotificationData(Guid eventContext, bool muted, float masterVolume, float[] channelVolume, Guid guid)
        {
            EventContext = eventContext;
            Muted = muted;
            MasterVolume = masterVolume;
            ChannelVolume = channelVolume;
            Guid = guid;
        }

        public Guid EventContext { get; }
        public bool Muted { get; }
        public Guid Guid { get; }
        public float MasterVolume { get; }
        public int Channels => ChannelVolume.Length;
        public float[] ChannelVolume { get; }
    }

    /// <summary>Scalar volume and mute of the endpoint; the dB level is 20·log10(scalar), floored at -96 dB.</summary>
    public class AudioEndpointVolume : IDisposable
    {
        private AudioEndpointVolumeNotificationDelegate? _handlers;

        internal AudioEndpointVolume(string deviceId) => DeviceId = deviceId;
        internal string DeviceId { get; }

        private JsonObject Node => Find(Read(), DeviceId) ?? throw NotFound(DeviceId);

        private void Set(string field, JsonNode value) => Update(root => (Find(root, DeviceId) ?? throw NotFound(DeviceId))[field] = value);

        public float MasterVolumeLevelScalar
        {
            get => (float)Num(Node, "volume", 1);
            // Values outside 0 to 1 are clamped here, whereas Windows rejects them with
            // E_INVALIDARG and NAudio then throws.
            set => Set("volume", Math.Clamp(value, 0f, 1f));
        }

        public float MasterVolumeLevel
        {
            get => MasterVolumeLevelScalar <= 0.0000158f ? -96f : (float)(20 * Math.Log10(MasterVolumeLevelScalar));
            set => MasterVolumeLevelScalar = (float)Math.Pow(10, Math.Clamp(value, -96f, 0f) / 20);
        }

        public bool Mute
        {
            get => Bool(Node, "mute");
            set => Set("mute", value);
        }

        public event AudioEndpointVolumeNotificationDelegate? OnVolumeNotification
        {
            add { _handlers += value; Subscribe(this); }
            remove { _handlers -= value; if (_handlers == null) Unsubscribe(this); }
        }

        internal void Raise(JsonObject node)
        {
            var volume = (float)Num(node, "volume", 1);
            // The event context and the trailing Guid are always Guid.Empty here, and every
            // channel reports the master volume, unlike real notifications.
            _handlers?.Invoke(new AudioVolumeNotificationData(Guid.Empty, Bool(node, "mute"), volume,
                Enumerable.Repeat(volume, (int)Num(node, "channels", 2)).ToArray(), Guid.Empty));
        }

        public void Dispose()
        {
            _handlers = null;
            Unsubscribe(this);
        }
    }

    public class AudioMeterInformationChannels
    {
        private readonly float[] _peaks;
        internal AudioMeterInformationChannels(float[] peaks) => _peaks = peaks;
        public int Count => _peaks.Length;
        public float this[int index] => _peaks[index];
    }

    /// <summary>
    /// Peak meter of an endpoint (its "peak", or else the loudest active, unmuted session scaled by the
    /// session and endpoint volumes) or of one session (its "peaks", or its "peak" on every channel).
    /// </summary>
    public class AudioMeterInformation
    {
        private readonly string _deviceId;
        private readonly string? _sessionId;

        internal AudioMeterInformation(string deviceId, string? sessionId)
        {
            _deviceId = deviceId;
            _sessionId = sessionId;
        }

        public float MasterPeakValue
        {
            get
            {
                var endpoint = Find(Read(), _deviceId) ?? throw NotFound(_deviceId);
                if (_sessionId != null) return (float)Num(FindSession(endpoint, _sessionId), "peak", 0);
                if (endpoint["peak"] != null) return (float)Num(endpoint, "peak", 0);
                if (Bool(endpoint, "mute")) return 0;
                return (float)(List(endpoint, "sessions")
                    .Where(s => SessionState(s) == AudioSessionState.AudioSessionStateActive && !Bool(s, "mute"))
                    .Select(s => Num(s, "peak", 0) * Num(s, "volume", 1)).DefaultIfEmpty(0).Max() * Num(endpoint, "volume", 1));
            }
        }

        public AudioMeterInformationChannels PeakValues
        {
            get
            {
                var endpoint = Find(Read(), _deviceId) ?? throw NotFound(_deviceId);
                var session = _sessionId == null ? null : FindSession(endpoint, _sessionId);
                if (session?["peaks"] is JsonArray peaks) return new(peaks.Select(p => p!.GetValue<float>()).ToArray());
                return new(Enumerable.Repeat(MasterPeakValue, (int)Num(endpoint, "channels", 2)).ToArray());
            }
        }
    }

    /// <summary>Connectors are the device's "connectedTo" ids; each connector's part leads up the device's "parts" chain.</summary>
    public class DeviceTopology
    {
        internal DeviceTopology(string deviceId) => DeviceId = deviceId;
        public string DeviceId { get; }
        private JsonObject Node => Find(Read(), DeviceId) ?? throw NotFound(DeviceId);
        public uint ConnectorCount => (uint)(Node["connectedTo"] as JsonArray ?? []).Count;

        public Connector GetConnector(uint index) =>
            index < ConnectorCount ? new Connector(DeviceId, (Node["connectedTo"] as JsonArray)![(int)index]!.GetValue<string>())
                : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class Connector
    {
        private readonly string _deviceId;

        internal Connector(string deviceId, string connectedTo)
        {
            _deviceId = deviceId;
            ConnectedToDeviceId = connectedTo;
        }

        /// <summary>
        /// This is a fixed true in this stub, while NAudio asks the device topology each time.
        /// </summary>
        public bool IsConnected => true;
        public string ConnectedToDeviceId { get; }
        public Part Part => new(_deviceId, -1);
    }

    public class PartsList
    {
        private readonly List<Part> _parts;
        internal PartsList(List<Part> parts) => _parts = parts;
        public uint Count => (uint)_parts.Count;
        public Part this[uint index] => _parts[(int)index];
    }

    public class Part
    {
        private readonly string _deviceId;
        private readonly int _index; // -1: the connector's own part

        internal Part(string deviceId, int index)
        {
            _deviceId = deviceId;
            _index = index;
        }

        private JsonArray Parts => Find(Read(), _deviceId)?["parts"] as JsonArray ?? [];

        public string Name => _index < 0 ? "Connector" : Str(Parts[_index], "name");

        /// <summary>The part feeding this one, or null at the start of the chain (E_NOTFOUND in NAudio).</summary>
        public PartsList? PartsIncoming => _index + 1 < Parts.Count ? new PartsList([new Part(_deviceId, _index + 1)]) : null;

        public AudioVolumeLevel? AudioVolumeLevel =>
            _index >= 0 && Parts[_index]?["level"] != null ? new AudioVolumeLevel() : null;
    }
}

namespace NAudio.Wasapi.CoreAudioApi
{
    /// <summary>A part's volume control (e.g. microphone boost): a part with a "level" has one.</summary>
    public class AudioVolumeLevel
    {
        internal AudioVolumeLevel() { }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}
