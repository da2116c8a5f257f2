/*
 * Talks to an audio driver's control module through raw byte commands, mainly to read an SSIDEx
 * string and choose a matching use-case file. GetCommandModules finds a device's modules by
 * friendly name. GetSsidExCommand builds the request through ToByteArray and CombineByteArrays,
 * and SendByteArray sends it. GetSsidEx decodes the reply and shortens it with
 * ExtractTwoDigitSsidEx, and ApplySsidExIfPresent adds that code to a file name. The Windows calls
 * block the calling thread until they finish.
 */
using System.Text;
using TelbeRia.Interfaces;
using ElteRen.Interfaces;
using ElraBex.Helper;
using ElraBex.Interfaces;
using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;
using Windows.Storage.Streams;

namespace ElteRen.Helper;

public class XuHelper
{
  private const string CS_CONTROL_MODULE_ID_STR = "{8640D53B-D93C-4541-9FBF-09268A7FC943}";
  private const string DEVINTERFACE_AUDIO_RENDER = "{E6327CAD-DCEC-4949-AE8A-991E976A79D2}";
  private const string DEVINTERFACE_AUDIO_CAPTURE = "{2EEF81BE-33FA-4800-9670-1CD474972C3F}";

  /// <summary>
  /// Values count up from 0 in declaration order, so GetSsidExV2 is 13; inserting or reordering
  /// members changes the numbers sent to the driver.
  /// </summary>
  public enum ControlCommands
  {
    SetChannelMap = 0x0,
    GetChannelMap,
    SetActiveAppList,
    GetActiveAppList,
    SetLidPosition,
    GetLidPosition,
    SetActiveTuning,
    GetActiveTuning,
    SetStreamStateAck,
    GetStreamStateAck,
    SetVersion,
    GetVersion,
    SetSsidExV2,
    GetSsidExV2,
    GetTuningFileList,
    GetActiveTuningVersion,
    SetVolume,
    GetVolume
  }

  /// <summary>
  /// Copies the bytes into a Windows Runtime buffer and blocks until the module replies; any
  /// exception is logged at trace level and turns into null, so callers must check for null as well
  /// as Status.
  /// </summary>
  public static ModuleCommandResult? SendByteArray(AudioDeviceModule module, byte[] byteArray)
  {
    try
    {
      var dw = new DataWriter();
      dw.WriteBytes(byteArray);

      var sendCtrlCmdOp = module.SendCommandAsync(dw.DetachBuffer());
      sendCtrlCmdOp.Wait();
      return sendCtrlCmdOp.GetResults();
    }
    catch (Exception e)
    {
      LogHelper.Logger.LogTrace(e, "Exception sending ioctl bytes to driver");
      return null;
    }
  }

  /// <summary>
  /// Lays the inputs end to end in argument order, e.g. {1,2} and {3} give {1,2,3}.
  /// </summary>
  public static byte[] CombineByteArrays(params byte[][] arrays)
  {
    var combined = new byte[arrays.Sum(a => a.Length)];
    var offset = 0;
    foreach (var array in arrays)
    {
      System.Buffer.BlockCopy(array, 0, combined, offset, array.Length);
      offset += array.Length;
    }

    return combined;
  }

  public static IReadOnlyList<AudioDeviceModule> GetCommandModules(IDevice device)
  {
    var deviceFriendlyName = device.FriendlyName;
    // this is not using the device id, because it changes. The device name does not.

    if (device.BrinovelDeviceData.IsPretendBrinovelDevice)
    {
      return Array.Empty<AudioDeviceModule>();
    }

    // Lists enabled audio render and capture interfaces and keeps the first whose name equals the
    // friendly name exactly; with no match the device has no modules.
    var findAllCaptureRenderOp = DeviceInformation.FindAllAsync(
      $"(System.Devices.InterfaceClassGuid:=\"{DEVINTERFACE_AUDIO_RENDER}\" OR System.Devices.InterfaceClassGuid:=\"{DEVINTERFACE_AUDIO_CAPTURE}\") " +
      "AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True");
    findAllCaptureRenderOp.Wait();
    var entry = findAllCaptureRenderOp.GetResults().FirstOrDefault(d => d.Name.Equals(deviceFriendlyName));
    if (entry == null)
    {
      return Array.Empty<AudioDeviceModule>();
    }
    var manager = new AudioDeviceModulesManager(entry.Id);
    return manager.FindAllById(CS_CONTROL_MODULE_ID_STR);
  }

  public static string? GetSsidEx(IDevice device)
  {
    var brinovelDeviceData = device.BrinovelDeviceData;
    if (!brinovelDeviceData.IsBrinovelDevice || brinovelDeviceData.IsPretendBrinovelDevice)
    {
      return null;
    }

    var modules = GetCommandModules(device);

    foreach (var module in modules)
    {
      var reply = SendByteArray(module, GetSsidExCommand());
      if (reply == null || reply.Status != 0)
      {
        LogHelper.Logger.LogDebug("Driver didn't like SSIDEx request");
        continue;
      }

      var outBufferReader = DataReader.FromBuffer(reply.Result);
      var sampleData = new byte[outBufferReader.UnconsumedBufferLength];
      outBufferReader.ReadBytes(sampleData);

      // The reply starts with a four-byte text length in bytes, followed by UTF-16 text; a length
      // of 22 gives 11 characters before trailing zeros are trimmed.
      var length = BitConverter.ToUInt32(sampleData, 0);
      var fullSsidEx = Encoding.Unicode.GetString(sampleData, 4, (int)length).Trim('\0');

      // An empty reply ends the search with null instead of trying the next module.
      if (string.IsNullOrEmpty(fullSsidEx))
      {
        return null;
      }

      var extractSsidEx = ExtractTwoDigitSsidEx(fullSsidEx);
      LogHelper.Logger.LogInformation("Full SSIDEx detected: {Id}, two digits: {Id2}", fullSsidEx, extractSsidEx);

      return extractSsidEx;
    }

    return null;
  }

  public static string? ApplySsidExIfPresent(string? file, string? ssidex)
  {
    if (file == null || string.IsNullOrEmpty(ssidex))
    {
      return file;
    }

    var fileDirectory = Path.GetDirectoryName(file) ?? "";
    var fileWithoutExtension = Path.GetFileNameWithoutExtension(file);
    var fileExtension = Path.GetExtension(file);
    // E.g. dir\case.ini with 07 becomes dir\case_07.ini; the new path is returned even if the file
    // is missing, and only an error is logged.
    var newPath = Path.Combine(fileDirectory, $"{fileWithoutExtension}_{ssidex}{fileExtension}");
    if (!File.Exists(newPath))
    {
      LogHelper.Logger.LogError("SSIDEx-based use case ini was not found at: {Path}", newPath);
    }

    return newPath;
  }

  public static string ExtractTwoDigitSsidEx(string fullSsidEx)
  {
    // Takes the tenth and eleventh characters; shorter input comes back unchanged.
    if (fullSsidEx.Length >= 11)
    {
      return fullSsidEx.Substring(9, 2);
    }

    LogHelper.Logger.LogError("Unexpected SSIDEx, doesn't comply for 2 digit extraction: {Id}", fullSsidEx);
    return fullSsidEx;
  }

  private static byte[] GetSsidExCommand()
  {
    var cc = ToByteArray(ControlCommands.GetSsidExV2);

    var maxWordCount = BitConverter.GetBytes(256);

    var emptyArray = new byte[256]; // Note that this array block field defaults to a value of 0.

    // The request is 264 bytes: a 4-byte command code, a 4-byte count of 256, then 256 zero bytes.
    return CombineByteArrays(cc, maxWordCount, emptyArray);
  }

  public static byte[] ToByteArray<T>(T value) where T : Enum
  {
    return BitConverter.GetBytes(Convert.ToInt32(value));
  }
}
