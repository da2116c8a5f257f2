// Stand-in for Vanara.PInvoke.SetupAPI (setupapi.dll device information sets), which NuGet does not
// serve here. Devices come from $STANDIN_HOME/setupapi/devices.json:
//   { "devices": [ { "instanceId", "friendlyName", "name", "driverKey", "classGuid", "siblings": [..],
//                    "hardwareIds": [..], "present": true, "enabled": true, "disableable": true } ] }
// SetupDiChangeState with DIF_PROPERTYCHANGE params writes "enabled" back to that file; a device with
// "disableable": false refuses DICS_DISABLE (ERROR_NOT_DISABLEABLE), as a driver that cannot be disabled does.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vanara.StandIn;

namespace Vanara.PInvoke;

public static partial class SetupAPI
{
    [Flags]
    public enum DIGCF : uint
    {
        DIGCF_DEFAULT = 0x1, DIGCF_PRESENT = 0x2, DIGCF_ALLCLASSES = 0x4, DIGCF_PROFILE = 0x8, DIGCF_DEVICEINTERFACE = 0x10
    }

    public enum DI_FUNCTION : uint { DIF_PROPERTYCHANGE = 0x12 }

    public enum DICS : uint { DICS_ENABLE = 1, DICS_DISABLE = 2, DICS_PROPCHANGE = 3, DICS_START = 4, DICS_STOP = 5 }

    [Flags]
    public enum DICS_FLAG : uint { DICS_FLAG_GLOBAL = 1, DICS_FLAG_CONFIGSPECIFIC = 2, DICS_FLAG_CONFIGGENERAL = 4 }

    public enum DEVPROPTYPE : uint { DEVPROP_TYPE_EMPTY = 0, DEVPROP_TYPE_STRING = 0x12, DEVPROP_TYPE_STRING_LIST = 0x2012 }

    [StructLayout(LayoutKind.Sequential)]
    public struct DEVPROPKEY
    {
        public Guid fmtid;
        public uint pid;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_CLASSINSTALL_HEADER
    {
        public uint cbSize;
        public DI_FUNCTION InstallFunction;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_PROPCHANGE_PARAMS
    {
        public SP_CLASSINSTALL_HEADER ClassInstallHeader;
        public DICS StateChange;
        public DICS_FLAG Scope;
        public uint HwProfile;
    }

    /// <summary>A device information set: the instance ids the set was made with.</summary>
    public class SafeHDEVINFO : SafeHandle
    {
        private static int _next;
        internal static readonly Dictionary<IntPtr, List<string>> Sets = new();
        internal readonly Dictionary<uint, SP_PROPCHANGE_PARAMS> Params = new();

        internal SafeHDEVINFO(List<string> ids) : base(IntPtr.Zero, true)
        {
            SetHandle(Interlocked.Increment(ref _next));
            lock (Sets) Sets[handle] = ids;
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle() => SetupDiDestroyDeviceInfoList(this);

        internal List<string>? Ids { get { lock (Sets) return Sets.GetValueOrDefault(handle); } }
    }

    private static string DevicesPath => StandInPoll.PathOf("setupapi", "devices.json");

    private static JsonArray ReadDevices() =>
        (File.Exists(DevicesPath) ? JsonNode.Parse(File.ReadAllText(DevicesPath))?["devices"] as JsonArray : null) ?? [];

    private static JsonObject? Device(JsonArray devices, string id) =>
        devices.OfType<JsonObject>().FirstOrDefault(d => string.Equals((string?)d["instanceId"], id, StringComparison.OrdinalIgnoreCase));

    private static bool Fail(int error)
    {
        Marshal.SetLastPInvokeError(error);
        return false;
    }

    public static SafeHDEVINFO SetupDiGetClassDevs(IntPtr ClassGuid, string? Enumerator, HWND hwndParent, DIGCF Flags)
    {
        // DIGCF_DEVICEINTERFACE and DIGCF_PROFILE are ignored in this stub; setupapi.dll reads
        // ClassGuid as an interface class under DIGCF_DEVICEINTERFACE.
        Guid? classGuid = ClassGuid == IntPtr.Zero || Flags.HasFlag(DIGCF.DIGCF_ALLCLASSES) ? null : Marshal.PtrToStructure<Guid>(ClassGuid);
        var ids = ReadDevices().OfType<JsonObject>()
            .Where(d => !Flags.HasFlag(DIGCF.DIGCF_PRESENT) || (bool?)d["present"] != false)
            .Where(d => classGuid == null || Guid.TryParse((string?)d["classGuid"], out var g) && g == classGuid)
            .Where(d => Enumerator == null || ((string?)d["instanceId"] ?? "").StartsWith(Enumerator + "\\", StringComparison.OrdinalIgnoreCase))
            .Select(d => (string)d["instanceId"]!).ToList();
        return new SafeHDEVINFO(ids);
    }

    public static bool SetupDiEnumDeviceInfo(SafeHDEVINFO DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData)
    {
        if (DeviceInfoSet.Ids is not { } ids) return Fail(6); // ERROR_INVALID_HANDLE
        if (DeviceInfoData.cbSize != Marshal.SizeOf<SP_DEVINFO_DATA>()) return Fail(0x6f8); // ERROR_INVALID_USER_BUFFER
        if (MemberIndex >= ids.Count) return Fail(259); // ERROR_NO_MORE_ITEMS
        // DevInst is the member index plus one rather than a devnode, so it means something only
        // to this stub's calls on the same set.
        DeviceInfoData.DevInst = MemberIndex + 1;
        DeviceInfoData.ClassGuid = Guid.TryParse((string?)Device(ReadDevices(), ids[(int)MemberIndex])?["classGuid"], out var g) ? g : Guid.Empty;
        return true;
    }

    private static readonly (Guid Fmtid, uint Pid, string Field)[] Properties =
    [
        (new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0), 14, "friendlyName"),
        (new Guid(0xb725f130, 0x47ef, 0x101a, 0xa5, 0xf1, 0x02, 0x60, 0x8c, 0x9e, 0xeb, 0xac), 10, "name"),
        (new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0), 11, "driverKey"),
        (new Guid(0x4340a6c5, 0x93fa, 0x4706, 0x97, 0x2c, 0x7b, 0x64, 0x80, 0x08, 0xa5, 0xa7), 10, "siblings"),
        (new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0), 3, "hardwareIds"),
        (new Guid(0x78c34fc8, 0x104a, 0x4aca, 0x9e, 0xa4, 0x52, 0x4d, 0x52, 0x99, 0x6e, 0x57), 256, "instanceId"),
    ];

    /// <summary>Strings come back as UTF-16 with their terminator, lists as multi-strings, as from setupapi.dll.</summary>
    public static bool SetupDiGetDeviceProperty(SafeHDEVINFO DeviceInfoSet, in SP_DEVINFO_DATA DeviceInfoData, in DEVPROPKEY PropertyKey,
        out DEVPROPTYPE PropertyType, IntPtr PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize, uint Flags = 0)
    {
        PropertyType = DEVPROPTYPE.DEVPROP_TYPE_EMPTY;
        RequiredSize = 0;
        if (DeviceInfoSet.Ids is not { } ids || DeviceInfoData.DevInst == 0 || DeviceInfoData.DevInst > ids.Count) return Fail(13); // ERROR_INVALID_DATA
        var key = PropertyKey;
        var field = Properties.FirstOrDefault(p => p.Fmtid == key.fmtid && p.Pid == key.pid).Field;
        var value = field == null ? null : Device(ReadDevices(), ids[(int)DeviceInfoData.DevInst - 1])?[field];
        if (value == null) return Fail(1168); // ERROR_NOT_FOUND
        var isList = value is JsonArray;
        var text = isList ? string.Concat(value.AsArray().Select(v => (string?)v + "\0")) + "\0" : (string?)value + "\0";
        var bytes = Encoding.Unicode.GetBytes(text);
        PropertyType = isList ? DEVPROPTYPE.DEVPROP_TYPE_STRING_LIST : DEVPROPTYPE.DEVPROP_TYPE_STRING;
        RequiredSize = (uint)bytes.Length;
        if (PropertyBufferSize < bytes.Length || PropertyBuffer == IntPtr.Zero) return Fail(122); // ERROR_INSUFFICIENT_BUFFER
        Marshal.Copy(bytes, 0, PropertyBuffer, bytes.Length);
        return true;
    }

    public static bool SetupDiSetClassInstallParams(SafeHDEVINFO DeviceInfoSet, in SP_DEVINFO_DATA DeviceInfoData, IntPtr ClassInstallParams, uint ClassInstallParamsSize)
    {
        if (DeviceInfoSet.Ids == null) return Fail(6);
        if (ClassInstallParams == IntPtr.Zero) return DeviceInfoSet.Params.Remove(DeviceInfoData.DevInst) || true;
        var header = Marshal.PtrToStructure<SP_CLASSINSTALL_HEADER>(ClassInstallParams);
        if (header.cbSize != Marshal.SizeOf<SP_CLASSINSTALL_HEADER>() || header.InstallFunction != DI_FUNCTION.DIF_PROPERTYCHANGE
            || ClassInstallParamsSize < Marshal.SizeOf<SP_PROPCHANGE_PARAMS>()) return Fail(87); // ERROR_INVALID_PARAMETER
        DeviceInfoSet.Params[DeviceInfoData.DevInst] = Marshal.PtrToStructure<SP_PROPCHANGE_PARAMS>(ClassInstallParams);
        return true;
    }

    public static bool SetupDiChangeState(SafeHDEVINFO DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData)
    {
        if (DeviceInfoSet.Ids is not { } ids || !DeviceInfoSet.Params.TryGetValue(DeviceInfoData.DevInst, out var change)) return Fail(87);
        // Any state change other than enable or disable returns true without acting, and Scope and
        // HwProfile are ignored; setupapi.dll carries out DICS_PROPCHANGE, DICS_START and
        // DICS_STOP.
        if (change.StateChange is not (DICS.DICS_ENABLE or DICS.DICS_DISABLE)) return true;
        var root = JsonNode.Parse(File.ReadAllText(DevicesPath))!;
        var device = Device(root["devices"]!.AsArray(), ids[(int)DeviceInfoData.DevInst - 1])!;
        if (change.StateChange == DICS.DICS_DISABLE && (bool?)device["disableable"] == false) return Fail(unchecked((int)0xE0000231)); // ERROR_NOT_DISABLEABLE
        device["enabled"] = change.StateChange == DICS.DICS_ENABLE;
        File.WriteAllText(DevicesPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return true;
    }

    /// <summary>False (ERROR_INVALID_HANDLE) for a set already destroyed.</summary>
    public static bool SetupDiDestroyDeviceInfoList(SafeHDEVINFO DeviceInfoSet)
    {
        lock (SafeHDEVINFO.Sets) return SafeHDEVINFO.Sets.Remove(DeviceInfoSet.DangerousGetHandle()) || Fail(6);
    }
}
