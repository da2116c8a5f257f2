// Stand-in for WinRT Windows.Media.Devices audio device modules (AudioDeviceModulesManager,
// AudioDeviceModule.SendCommandAsync) on a non-Windows build. A device's modules and their state are
// in $STANDIN_HOME/audio/modules/<sanitized device id>.json:
//   { "modules": [ { "classId": "{...}", "instanceId": 1111688720, "displayName": "...",
//                    "majorVersion": 1, "minorVersion": 0 } ],
//     "jackType": 1,            // jack retask module: current eAudioJackType (1 Headphone, 2 Speaker, 3 LineOut)
//     "supportedJackTypes": 14, // jack retask module: answer to the support-bitmap query (id 0)
//     "xu": { "13": "0A000000..." } } // control (XU) module: reply bytes (hex) per opcode
// Every command sent is appended, as one line of hex bytes, to audio/modules/<sanitized id>.log.
// Answers are computed from the command and that state:
//  - jack retask module {CF38F1CC-...}: KSPROPERTY (set guid 16 bytes, id, flags) + 8-byte value.
//    Flags SET (2) writes "jackType"; flag 1 (the getters' request) answers id 0 with
//    "supportedJackTypes", id 1 with "jackType" (8 bytes, little-endian int first).
//  - control module {8640D53B-...}: a little-endian int opcode, then data. A set opcode (0, 2, 4, 6,
//    8, 10, 12, 16) stores its data as the reply of the next opcode, xu[opcode + 1], and answers
//    empty; any other opcode answers xu[opcode], or DeviceNotAvailable when absent.
//  - anything else answers DeviceNotAvailable.
// While ModuleNotificationReceived has handlers, a change of "jackType" (by a command or by hand)
// raises it for the jack retask module with the new type as 4 bytes.
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Foundation;
using Windows.Storage.Streams;
using StandIn;

namespace Windows.Media.Devices;

public enum SendCommandStatus
{
    Success = 0,
    DeviceNotAvailable = 1
}

public sealed class ModuleCommandResult(SendCommandStatus status, IBuffer result)
{
    public SendCommandStatus Status { get; } = status;
    public IBuffer Result { get; } = result;
}

public sealed class AudioDeviceModuleNotificationEventArgs(AudioDeviceModule module, IBuffer notificationData)
{
    public AudioDeviceModule Module { get; } = module;
    public IBuffer NotificationData { get; } = notificationData;
}

public sealed class AudioDeviceModule
{
    internal const string JACK_RETASK_CLASS = "{CF38F1CC-9147-4237-AFB3-F1DD00C26BBC}";
    private const string CONTROL_CLASS = "{8640D53B-D93C-4541-9FBF-09268A7FC943}";
    private static readonly Guid UniversalAudioJackSet = Guid.Parse("F215121A-95AA-4E50-9504-697E55E583AB");
    private static readonly int[] ControlSetOpcodes = [0, 2, 4, 6, 8, 10, 12, 16];

    private readonly string _deviceId;

    internal AudioDeviceModule(string deviceId, JsonNode module)
    {
        _deviceId = deviceId;
        ClassId = (string)module["classId"]!;
        InstanceId = (uint?)module["instanceId"] ?? 0;
        DisplayName = (string?)module["displayName"] ?? ClassId;
        MajorVersion = (uint?)module["majorVersion"] ?? 1;
        MinorVersion = (uint?)module["minorVersion"] ?? 0;
    }

    public string ClassId { get; }
    public string DisplayName { get; }
    public uint InstanceId { get; }
    public uint MajorVersion { get; }
    public uint MinorVersion { get; }

    public IAsyncOperation<ModuleCommandResult> SendCommandAsync(IBuffer command)
    {
        var bytes = Storage.Streams.Buffer.ToArray(command);
        // Done before returning, as a driver call completes at once.
        var result = Execute(bytes);
        return new TaskAsyncOperation<ModuleCommandResult>(Task.FromResult(result));
    }

    private ModuleCommandResult Execute(byte[] command)
    {
        lock (ModuleState.Lock)
        {
            var logPath = ModuleState.PathOf(_deviceId, ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.AppendAllText(logPath, Convert.ToHexString(command) + Environment.NewLine);

            var state = ModuleState.Read(_deviceId);
            byte[]? reply = null;
            if (ClassId.Equals(JACK_RETASK_CLASS, StringComparison.OrdinalIgnoreCase) && command.Length >= 24 &&
                new Guid(command.AsSpan(0, 16)) == UniversalAudioJackSet)
            {
                var id = BitConverter.ToInt32(command, 16);
                var flags = BitConverter.ToInt32(command, 20);
                if ((flags & 2) != 0 && id == 1 && command.Length >= 28)
                {
                    state["jackType"] = BitConverter.ToInt32(command, 24);
                    ModuleState.Write(_deviceId, state);
                    reply = [];
                }
                else if ((flags & 1) != 0 && id is 0 or 1)
                {
                    reply = new byte[8];
                    BitConverter.GetBytes((int?)state[id == 0 ? "supportedJackTypes" : "jackType"] ?? 0).CopyTo(reply, 0);
                }
            }
            else if (ClassId.Equals(CONTROL_CLASS, StringComparison.OrdinalIgnoreCase) && command.Length >= 4)
            {
                var opcode = BitConverter.ToInt32(command, 0);
                var xu = state["xu"] as JsonObject ?? new JsonObject();
                if (ControlSetOpcodes.Contains(opcode))
                {
                    xu[(opcode + 1).ToString()] = Convert.ToHexString(command, 4, command.Length - 4);
                    state["xu"] = xu;
                    ModuleState.Write(_deviceId, state);
                    reply = [];
                }
                else if ((string?)xu[opcode.ToString()] is { } hex)
                {
                    reply = Convert.FromHexString(hex);
                }
            }

            return reply == null
                ? new ModuleCommandResult(SendCommandStatus.DeviceNotAvailable, new Storage.Streams.Buffer(0))
                : new ModuleCommandResult(SendCommandStatus.Success, Bytes(reply));
        }
    }

    internal static IBuffer Bytes(byte[] bytes)
    {
        var writer = new DataWriter();
        writer.WriteBytes(bytes);
        return writer.DetachBuffer();
    }
}

public sealed class AudioDeviceModulesManager
{
    private readonly string _deviceId;
    private TypedEventHandler<AudioDeviceModulesManager, AudioDeviceModuleNotificationEventArgs>? _handlers;
    private Timer? _poll;
    private int? _lastJackType;

    public AudioDeviceModulesManager(string deviceId)
    {
        _deviceId = deviceId;
    }

    public IReadOnlyList<AudioDeviceModule> FindAll() => Modules().ToList();

    public IReadOnlyList<AudioDeviceModule> FindAllById(string moduleId) =>
        Modules().Where(m => m.ClassId.Equals(moduleId, StringComparison.OrdinalIgnoreCase)).ToList();

    private IEnumerable<AudioDeviceModule> Modules()
    {
        JsonNode state;
        lock (ModuleState.Lock)
        {
            state = ModuleState.Read(_deviceId);
        }

        return (state["modules"] as JsonArray ?? []).OfType<JsonNode>().Select(m => new AudioDeviceModule(_deviceId, m));
    }

    public event TypedEventHandler<AudioDeviceModulesManager, AudioDeviceModuleNotificationEventArgs> ModuleNotificationReceived
    {
        add
        {
            lock (this)
            {
                _handlers += value;
                if (_poll == null)
                {
                    _lastJackType = ReadJackType();
                    _poll = new Timer(_ => Poll(), null, 100, 100);
                }
            }
        }
        remove
        {
            lock (this)
            {
                _handlers -= value;
                if (_handlers == null)
                {
                    _poll?.Dispose();
                    _poll = null;
                }
            }
        }
    }

    private int? ReadJackType()
    {
        lock (ModuleState.Lock)
        {
            return (int?)ModuleState.Read(_deviceId)["jackType"];
        }
    }

    private void Poll()
    {
        int? jackType;
        try
        {
            jackType = ReadJackType();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return;
        }

        if (jackType == _lastJackType || jackType == null)
        {
            return;
        }

        _lastJackType = jackType;
        var module = FindAllById(AudioDeviceModule.JACK_RETASK_CLASS).FirstOrDefault();
        if (module != null)
        {
            _handlers?.Invoke(this, new AudioDeviceModuleNotificationEventArgs(module, AudioDeviceModule.Bytes(BitConverter.GetBytes(jackType.Value))));
        }
    }
}

internal static class ModuleState
{
    internal static readonly object Lock = new();

    internal static string PathOf(string deviceId, string extension) =>
        StandInHome.PathOf("audio", "modules", StandInHome.Sanitize(deviceId) + extension);

    internal static JsonObject Read(string deviceId)
    {
        var path = PathOf(deviceId, ".json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
    }

    internal static void Write(string deviceId, JsonObject state) =>
        StandInHome.WriteAllTextAtomic(PathOf(deviceId, ".json"), state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}
