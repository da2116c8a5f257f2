/*
 * Finds a single audio device interface, picks its jack retasking module, and talks to that module
 * with property requests. The constructor runs this search on a background task, and every command
 * and the IsAvailable check wait on that task first. Each request is a property header followed by
 * an 8-byte data union. Replies to the basic-support queries are read back into the same payload
 * object. Notifications from the module manager become JackChanged events that carry the new jack
 * type.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;
using Windows.Storage.Streams;

namespace ElraBex.JackRetask;

public class JackRetaskComm
{
    private const string SDCAXU_ACCESSORY_JACK_RETASKING_MODULE_STR = "{CF38F1CC-9147-4237-AFB3-F1DD00C26BBC}";
    private readonly Guid KSPROP_SDCAEXT_UNIVERSALAUDIOJACK = Guid.Parse("F215121A-95AA-4E50-9504-697E55E583AB");
    private AudioDeviceModule? _module;
    private AudioDeviceModulesManager? _mgr;
    private const string DEVICE_AQS_FILTER =
        "System.Devices.InterfaceClassGuid:=\"{37619B5B-7F6A-40F3-873A-A7776D7217AA}\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
    /// <summary>
    /// Cleared from a module's InstanceId before matching, so instance ids that differ only in bits
    /// 4 to 7 map to the same supported id.
    /// </summary>
    private const int SDCAXU_ACCESSORY_JACK_RETASKING_LID_MASK = 0xF0; //For instanceId
    private const int COHEN_JACK_RETASKING_MODULE_ID = 0x42430600;
    private const int PHIFE_JACK_RETASKING_MODULE_ID = 0x42450600;
    private const int LESH_JACK_RETASKING_MODULE_ID = 0x47470600;
    private readonly List<int> _supportedModuleIds = new()
    {
        COHEN_JACK_RETASKING_MODULE_ID,
        PHIFE_JACK_RETASKING_MODULE_ID,
        LESH_JACK_RETASKING_MODULE_ID
    };

    public event EventHandler<JackRetaskEventArgs>? JackChanged;

    /// <summary>
    /// Completes when the constructor's background search ends; _mgr and _module are set only
    /// inside it.
    /// </summary>
    private Task InitializedTask { get; }
    private bool _isAvailable = false;
    public bool IsAvailable
    {
        get
        {
            // Blocks the caller for up to 10 seconds; if the search has not finished by then,
            // whatever _isAvailable holds at that moment is returned.
            var success = InitializedTask.Wait(10000);
            LogHelper.Logger.LogInformation("JRC's InitializeTask success: {Success}, available: {Available}",
                success, _isAvailable);
            return _isAvailable;
        }
    }

    public JackRetaskComm(string? id = null)
    {
        InitializedTask = Task.Run(() =>
        {
            // A caller-supplied id skips the device search.
            var deviceId = id ?? GetFirstDeviceId();
            _isAvailable = !string.IsNullOrEmpty(deviceId);
            if (!_isAvailable)
            {
                return;
            }

            LogHelper.Logger.LogInformation("Creating ADMM for {Device}", deviceId);
            _mgr = new AudioDeviceModulesManager(deviceId);

            // Subscribed before the module scan and left in place even when no supported module is
            // found.
            _mgr.ModuleNotificationReceived += Mgr_ModuleNotificationReceived;
            var modules = _mgr.FindAllById(SDCAXU_ACCESSORY_JACK_RETASKING_MODULE_STR);
            foreach (var m in modules)
            {
                // Example: an InstanceId of 0x42430630 masks to 0x42430600, which is in the
                // supported list; the first module that matches is kept.
                var moduleId = m.InstanceId & ~SDCAXU_ACCESSORY_JACK_RETASKING_LID_MASK;
                if (_supportedModuleIds.Contains((int)moduleId))
                {
                    LogHelper.Logger.LogInformation("Module: {Module} clsid={ClassId}", m.DisplayName, m.ClassId);
                    _module = m;
                    return;
                }
            }

            LogHelper.Logger.LogError("We found a Contoso device but it doesn't support SDCA jack retasking");
            _isAvailable = false;
        });
    }

    private static string? GetFirstDeviceId()
    {
        try
        {

            LogHelper.Logger.LogInformation("Locating Contoso device...");
            // Blocks on the async search. Single throws when zero interfaces match or when more
            // than one does, so both cases end in the catch and give null.
            var deviceCollection = GetDevices().Result;

            //check if only find one interface
            var id = deviceCollection.Single().Id;
            LogHelper.Logger.LogInformation("Found Contoso device... {id}", id);
            return id;

        }
        catch (Exception)
        {
            LogHelper.Logger.LogError("No Contoso device found");
            return null;
        }
    }

    private void Mgr_ModuleNotificationReceived(AudioDeviceModulesManager sender,
        AudioDeviceModuleNotificationEventArgs args)
    {
        try
        {
            // Only notifications from the retasking module are decoded; the rest are just logged.
            if (args.Module.ClassId.Equals(SDCAXU_ACCESSORY_JACK_RETASKING_MODULE_STR))
            {
                LogHelper.Logger.LogInformation("Received message from SDCAXU jack retasking");
                var dr = DataReader.FromBuffer(args.NotificationData);
                var data = new byte[dr.UnconsumedBufferLength];
                dr.ReadBytes(data);
                // The first four bytes of the notification are taken as the new jack type. A
                // shorter buffer makes ToInt32 throw, the catch below logs it, and no event is
                // raised.
                var newType = (eAudioJackType)BitConverter.ToInt32(data, 0);
                LogHelper.Logger.LogInformation("Invoking JackChanged event for {JackType}", newType);
                JackChanged?.Invoke(this, new JackRetaskEventArgs(newType));
            }
            else
            {
                LogHelper.Logger.LogInformation("Ignored device event from {Module}", args.Module.ClassId);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Logger.LogError("Exception during JackRetaskComm module notification: {Exception}",
                ex.ToString());
        }
    }

    private async Task SendUniversalAudioJackPropertyCommand(CommandPayload payload)
    {
        // Waits for the constructor's search. If no supported module was found, the command is
        // skipped silently and payload.Data keeps its previous value, which for the getters is the
        // default union.
        await InitializedTask;
        if (_module != null)
        {
            try
            {
                var dw = new DataWriter();
                var data = payload.ToByteArray();
                dw.WriteBytes(data);
                // Example: a 24-byte property header (16-byte Guid, Id, Flags) plus the 8-byte
                // union gives a 32-byte buffer.
                var buffer = dw.DetachBuffer();
                var result = await _module.SendCommandAsync(buffer);
                // The reply is parsed only for BASIC_SUPPORT, the flag both getters pass. A set
                // request leaves Data untouched.
                if ((result.Status == SendCommandStatus.Success) &&
                    (payload.KsProperty.Flags == (int)KsPropertyType.KSPROPERTY_TYPE_BASIC_SUPPORT))
                {
                    var readData = DataReader.FromBuffer(result.Result);
                    var responseData = new byte[4];
                    readData.ReadBytes(responseData);
                    payload.Data = new ParamsUnion((eAudioJackType)BitConverter.ToInt32(responseData, 0));
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers get the same result as when no
                // module exists.
                LogHelper.Logger.LogError("Exception during sending audio jack command: {Exception}", ex.ToString());
            }
        }
    }

    /// <summary>
    /// Holds one request; the getters read their answer back from Data after the send, so the same
    /// instance carries both the request and the reply.
    /// </summary>
    private sealed class CommandPayload
    {
        internal KSPROPERTY KsProperty;
        internal ParamsUnion Data;

        public byte[] ToByteArray()
        {
            var arr = KsProperty.ToByteArray();
            var dataBytes = Data.ToByteArray();
            var returnArray = new byte[arr.Length + dataBytes.Length];
            arr.CopyTo(returnArray, 0);
            dataBytes.CopyTo(returnArray, arr.Length);
            return returnArray;
        }
    }

    private static async Task<DeviceInformationCollection> GetDevices()
    {
        return await DeviceInformation.FindAllAsync(DEVICE_AQS_FILTER);
    }
    public async Task<SUPPORTED_AUDIO_JACK_TYPES> GetSupportedJackTypesBitmapAsync()
    {
        var payload = new CommandPayload
        {
            KsProperty = new KSPROPERTY(KSPROP_SDCAEXT_UNIVERSALAUDIOJACK, 0,
                (int)KsPropertyType.KSPROPERTY_TYPE_BASIC_SUPPORT)
        };
        await SendUniversalAudioJackPropertyCommand(payload);

        // Both union fields sit at offset 0, so this reads the same four bytes that the reply
        // wrote as a jack type.
        return payload.Data.AudioJackRetaskSupportBitMap;
    }

    public async Task<eAudioJackType> GetJackTypeAsync()
    {
        var payload = new CommandPayload
        {
            KsProperty = new KSPROPERTY(KSPROP_SDCAEXT_UNIVERSALAUDIOJACK, 1,
                (int)KsPropertyType.KSPROPERTY_TYPE_BASIC_SUPPORT)
        };
        // Uses property id 1, where the bitmap query uses 0.
        await SendUniversalAudioJackPropertyCommand(payload);

        return payload.Data.AudioJackType;
    }

    public async Task SetJackTypeAsync(eAudioJackType jackType)
    {
        LogHelper.Logger.LogInformation("Setting driver jack type to {JackType}", jackType);
        var payload = new CommandPayload
        {
            Data = new ParamsUnion(jackType),
            KsProperty = new KSPROPERTY(KSPROP_SDCAEXT_UNIVERSALAUDIOJACK, 1,
                (int)KsPropertyType.KSPROPERTY_TYPE_SET)
        };
        // Sent with the SET flag, so no reply is read back into the payload.
        await SendUniversalAudioJackPropertyCommand(payload);
    }
}

public class JackRetaskEventArgs : EventArgs
{
    public eAudioJackType AudioJackType { get; private set; }

    public JackRetaskEventArgs(eAudioJackType jackType)
    {
        AudioJackType = jackType;
    }
}
