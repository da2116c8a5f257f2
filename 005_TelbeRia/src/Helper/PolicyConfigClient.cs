// Windows' undocumented policy-config COM interface (IPolicyConfig on CPolicyConfigClient), as the
// CoreAudioApi wrappers expose it. Built on Windows only: elsewhere stubs/NAudio stands in for it.
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace CoreAudioApi
{
    public interface IPolicyConfigClient
    {
        int SetDefaultEndpoint(string devID, Role eRole);
    }

    public class PolicyConfigClient : IPolicyConfigClient
    {
        private readonly IPolicyConfig _policyConfig = (IPolicyConfig)new CPolicyConfigClient();

        public int SetDefaultEndpoint(string devID, Role eRole) => _policyConfig.SetDefaultEndpoint(devID, eRole);
    }

    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    internal class CPolicyConfigClient
    {
    }

    /// <summary>
    /// The methods before SetDefaultEndpoint are declared only to keep the vtable order.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat(IntPtr deviceId, IntPtr format);
        [PreserveSig] int GetDeviceFormat(IntPtr deviceId, int isDefault, IntPtr format);
        [PreserveSig] int ResetDeviceFormat(IntPtr deviceId);
        [PreserveSig] int SetDeviceFormat(IntPtr deviceId, IntPtr endpointFormat, IntPtr mixFormat);
        [PreserveSig] int GetProcessingPeriod(IntPtr deviceId, int isDefault, IntPtr defaultPeriod, IntPtr minimumPeriod);
        [PreserveSig] int SetProcessingPeriod(IntPtr deviceId, IntPtr period);
        [PreserveSig] int GetShareMode(IntPtr deviceId, IntPtr mode);
        [PreserveSig] int SetShareMode(IntPtr deviceId, IntPtr mode);
        [PreserveSig] int GetPropertyValue(IntPtr deviceId, IntPtr key, IntPtr value);
        [PreserveSig] int SetPropertyValue(IntPtr deviceId, IntPtr key, IntPtr value);
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
        [PreserveSig] int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int visible);
    }
}
