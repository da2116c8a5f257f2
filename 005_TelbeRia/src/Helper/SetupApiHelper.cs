/*
 * Wraps a SetupAPI device information list together with one device element taken from it. FindBy
 * enumerates every present device of any class, reads one string property from each through
 * GetDeviceStringProperty, and returns a helper for the first match; that helper then owns the
 * list handle and must be disposed. Instance methods read more properties of the matched device or
 * enable and disable it. PrintAllNodes logs every present device from a list of its own.
 */
using System.Runtime.InteropServices;
using System.Text;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;
using Vanara.PInvoke;
using static Vanara.PInvoke.SetupAPI;

namespace TelbeRia.Helper;

public sealed class SetupApiHelper : IDisposable
{
    /// <summary>
    /// _devInfo owns the device list, and _devInfoData identifies the matched element within it, so
    /// _devInfoData is usable only while _devInfo is alive.
    /// </summary>
    private readonly SafeHDEVINFO _devInfo;
    private readonly SP_DEVINFO_DATA _devInfoData;

    public enum PropertyKeyType
    {
        FriendlyName, DeviceName, DriverKey, Siblings, HardwareIds
    }
    
    /// <summary>
    /// Maps each PropertyKeyType to the DEVPROPKEY passed to SetupDiGetDeviceProperty. All five
    /// enum values have an entry, so only an undefined cast value would make the indexer throw
    /// KeyNotFoundException.
    /// </summary>
    private static Dictionary<PropertyKeyType, DEVPROPKEY> PropertyKeyMap = new()
    {
        { PropertyKeyType.FriendlyName, new DEVPROPKEY
            {
                fmtid = new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0),
                pid = 14
            } },
        { PropertyKeyType.DeviceName, new DEVPROPKEY
        {
            fmtid = new Guid(0xb725f130, 0x47ef, 0x101a, 0xa5, 0xf1, 0x02, 0x60, 0x8c, 0x9e, 0xeb, 0xac),
            pid = 10
        } },
        { PropertyKeyType.DriverKey, new DEVPROPKEY
            {
                fmtid = new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0),
                pid = 11
            } }, //DEVPKEY_Device_Driver
        { PropertyKeyType.Siblings, new DEVPROPKEY
            {
                fmtid = new Guid(0x4340a6c5, 0x93fa, 0x4706, 0x97, 0x2c, 0x7b, 0x64, 0x80, 0x08, 0xa5, 0xa7),
                pid =10
            } },
        { PropertyKeyType.HardwareIds, new DEVPROPKEY
            {
                fmtid = new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0),
                pid = 3
            } }
    };

    /// <summary>
    /// Only FindBy creates instances, and it hands ownership of devInfo to the new object.
    /// </summary>
    private SetupApiHelper(SafeHDEVINFO devInfo, SP_DEVINFO_DATA devInfoData)
    {
        _devInfo = devInfo;
        _devInfoData = devInfoData;
    }
    
    public static SetupApiHelper? FindBy(PropertyKeyType propKeyType, string propValueToMatch)
    {
        // Compares case-insensitively with the invariant culture. Devices whose property could not
        // be read never reach this predicate, because the other overload skips null values.
        return FindBy(propKeyType, val => propValueToMatch.Equals(val, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Returns the first present device, of any class, whose property satisfies the predicate. If
    /// none match, the device list is released.
    /// </summary>
    public static SetupApiHelper? FindBy(PropertyKeyType propKeyType, Predicate<string> predicate)
    {
        // Get device list
        SafeHDEVINFO devInfo = SetupDiGetClassDevs(IntPtr.Zero, null, HWND.NULL, DIGCF.DIGCF_PRESENT | DIGCF.DIGCF_ALLCLASSES);

        // SetupAPI requires cbSize to hold the struct size before SetupDiEnumDeviceInfo fills the
        // struct.
        SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
        devInfoData.cbSize = (uint)Marshal.SizeOf(devInfoData);

        //get key and friendly name
        DEVPROPKEY keyToMatchProp = PropertyKeyMap[propKeyType];
        
        uint deviceIndex = 0;
        // SetupDiEnumDeviceInfo returns false once deviceIndex passes the last device, which ends
        // the loop; an empty list goes straight to the error path.
        while (SetupDiEnumDeviceInfo(devInfo, deviceIndex, ref devInfoData))
        {
            string? propValue = GetDeviceStringProperty(devInfo, devInfoData, keyToMatchProp);

            if (propValue != null && predicate(propValue))
            {
                // devInfo is deliberately not disposed here, because the returned helper takes it
                // over and releases it in Dispose.
                return new SetupApiHelper(devInfo, devInfoData);
            }

            deviceIndex++;
        }
        
        LogHelper.Logger.LogError("No device found with propKey: {propKeyType} where predicate satisfied", propKeyType);
        devInfo.Dispose();
        return null;
    }

    public string? GetDeviceStringProperty(PropertyKeyType propKeyType)
    {
        // Reads from the stored element, with the same 1024-byte limit and the same null result on
        // failure.
        return GetDeviceStringProperty(_devInfo, _devInfoData, PropertyKeyMap[propKeyType]);
    }   
    
    /// <summary>
    /// Enables or disables the wrapped device globally with a DIF_PROPERTYCHANGE class-install
    /// request. Throws the Win32 error when either SetupDi call fails.
    /// </summary>
    public void EnableDevice(bool isEnabled)
    {
        // Set the class install parameters for the device
        SP_CLASSINSTALL_HEADER classInstallHeader = new()
        {
            cbSize = (uint)Marshal.SizeOf(typeof(SP_CLASSINSTALL_HEADER)),
            InstallFunction = DI_FUNCTION.DIF_PROPERTYCHANGE
        };

        // Global scope applies the state change across hardware profiles rather than to a single
        // profile.
        SP_PROPCHANGE_PARAMS propChangeParams = new SP_PROPCHANGE_PARAMS
        {
            Scope = DICS_FLAG.DICS_FLAG_GLOBAL,
            StateChange = isEnabled ? DICS.DICS_ENABLE : DICS.DICS_DISABLE,
            HwProfile = 0,
            ClassInstallHeader = classInstallHeader
        };
        
        // The struct is copied into unmanaged memory because this SetupDiSetClassInstallParams
        // overload takes a pointer plus a size. The header's cbSize holds only the header's own
        // size, while the full size is passed separately.
        int propChangeParamsSize = Marshal.SizeOf(propChangeParams);
        IntPtr propChangeParamsPtr = Marshal.AllocHGlobal(propChangeParamsSize);
        
        Marshal.StructureToPtr(propChangeParams, propChangeParamsPtr, true);
        
        bool paramsSet = SetupDiSetClassInstallParams(_devInfo, in _devInfoData, propChangeParamsPtr, (uint)propChangeParamsSize);
        // The device list keeps its own copy of the parameters.
        Marshal.FreeHGlobal(propChangeParamsPtr);
        // The error check comes after the buffer is freed, so the memory is also released when the
        // call fails.
        Win32Error.ThrowLastErrorIfFalse(paramsSet);
        // SetupDiChangeState takes the element by ref and _devInfoData is readonly, so a local
        // copy is passed.
        SP_DEVINFO_DATA devInfoData = _devInfoData;
        // Applies the enable or disable request from the class-install parameters that were just
        // set on this element.
        Win32Error.ThrowLastErrorIfFalse(SetupDiChangeState(_devInfo, ref devInfoData));
    }
    
    /// <summary>
    /// Logs the device name and driver key of every present device. The using declaration releases
    /// this separate list when the method returns.
    /// </summary>
    public static void PrintAllNodes()
    {
        // Get device list
        using SafeHDEVINFO devInfo = SetupDiGetClassDevs(IntPtr.Zero, null, HWND.NULL, DIGCF.DIGCF_PRESENT | DIGCF.DIGCF_ALLCLASSES);

        SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
        devInfoData.cbSize = (uint)Marshal.SizeOf(devInfoData);
        
        DEVPROPKEY driverKeyProp = PropertyKeyMap[PropertyKeyType.DriverKey];
        DEVPROPKEY deviceNameProp = PropertyKeyMap[PropertyKeyType.DeviceName];
        
        uint deviceIndex = 0;
        
        while (SetupDiEnumDeviceInfo(devInfo, deviceIndex, ref devInfoData))
        {
            // Either value can be null when the device lacks the property or the value needs more
            // than 1024 bytes.
            string? driverKey = GetDeviceStringProperty(devInfo, devInfoData, driverKeyProp);
            string? devName = GetDeviceStringProperty(devInfo, devInfoData, deviceNameProp);

            LogHelper.Logger.LogInformation("Info: {devName} {driverKey}", devName, driverKey);

            deviceIndex++;
        }
    }
    
    /// <summary>
    /// Returns null if the call fails, including when the value doesn't fit in 1024 bytes.
    /// requiredSize counts bytes including the UTF-16 terminator, which is trimmed so values compare equal.
    /// </summary>
    private static string? GetDeviceStringProperty(SafeHDEVINFO devInfo, SP_DEVINFO_DATA devInfoData, DEVPROPKEY devPropertyKey)
    {
        uint requiredSize = 0;
        // 1024 bytes hold at most 512 UTF-16 code units, the terminator included.
        byte[] buffer = new byte[1024];

        // Pin a buffer to receive the property value
        GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        IntPtr bufferPtr = bufferHandle.AddrOfPinnedObject();

        // Get the property value
        string? deviceProp = null;
        // pnType is never checked, so a property that is not a string would still be decoded as
        // UTF-16.
        DEVPROPTYPE pnType = new DEVPROPTYPE();
        if (SetupDiGetDeviceProperty(devInfo, ref devInfoData, ref devPropertyKey, out pnType, bufferPtr, (uint)buffer.Length, out requiredSize, 0))
        {

            // requiredSize is the byte count written. For example, a five-character name gives 12
            // bytes, which decode to six characters before the trailing null is trimmed.
            deviceProp = Encoding.Unicode.GetString(buffer, 0, (int)requiredSize).TrimEnd('\0');
        }
        
        // Unpins the buffer once the call returns, whether it succeeded or not.
        bufferHandle.Free();
        return deviceProp;
    }

    /// <summary>
    /// Every instance method depends on _devInfo, so Dispose should be called only after the helper
    /// is no longer needed.
    /// </summary>
    public void Dispose()
    {
        // The safe handle destroys the device list once, when it is released.
        _devInfo.Dispose();
    }
}
