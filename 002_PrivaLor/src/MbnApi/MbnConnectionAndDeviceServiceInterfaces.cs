using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MbnApi
{

    /// <summary>
    /// Connection manager; only its connection point (IMbnConnectionEvents) is used by the service.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCBBBAB6-201D-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnConnectionManager
    {
    }

    /// <summary>
    /// The connection the connection events hand over; the service calls none of its members.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCBBBAB6-200D-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnConnection
    {
    }

    /// <summary>
    /// Four callbacks in fixed order; status is an HRESULT and comes after requestID here.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCBBBAB6-200E-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnConnectionEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnConnectComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnConnection newConnection, [In] uint requestID, [In, MarshalAs(UnmanagedType.Error)] int status);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnDisconnectComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnConnection newConnection, [In] uint requestID, [In, MarshalAs(UnmanagedType.Error)] int status);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnConnectStateChange([In, MarshalAs(UnmanagedType.Interface)] IMbnConnection newConnection);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnVoiceCallStateChange([In, MarshalAs(UnmanagedType.Interface)] IMbnConnection newConnection);
    }

    /// <summary>
    /// Device services of one modem; deviceServiceID is the service GUID in braces.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("FC5AC347-1592-4068-80BB-6A57580150D8")]
    [TypeIdentifier]
    public interface IMbnDeviceServicesContext
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_RECORD)]
        Array EnumerateDeviceServices();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IMbnDeviceService GetDeviceService([In, MarshalAs(UnmanagedType.BStr)] string deviceServiceID);
        [DispId(0x1f03)]
        uint MaxCommandSize
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }

    /// <summary>
    /// Every request completes later through IMbnDeviceServicesEvents with the requestID given out
    /// here; deviceServiceData is a byte SAFEARRAY.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("B3BB9A71-DC70-4BE9-A4DA-7886AE8B191B")]
    [TypeIdentifier]
    public interface IMbnDeviceService
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void QuerySupportedCommands(out uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OpenCommandSession(out uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CloseCommandSession(out uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetCommand([In] uint commandID, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] deviceServiceData, out uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void QueryCommand([In] uint commandID, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] deviceServiceData, out uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OpenDataSession(out uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CloseDataSession(out uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void WriteData([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] deviceServiceData, out uint requestID);
        [DispId(0x2007)]
        string InterfaceID
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        [DispId(0x2008)]
        string DeviceServiceID
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        /// <summary>
        /// A BOOL: compared with MBN_COMMAND_SESSION_MODE.OPEN.
        /// </summary>
        [DispId(0x2009)]
        int IsCommandSessionOpen
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }

    /// <summary>
    /// The managers are cast to this to find the connection point of one event interface by its
    /// IID.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("B196B284-BAB4-101A-B69C-00AA00341D07")]
    [TypeIdentifier]
    public interface IConnectionPointContainer
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void EnumConnectionPoints([MarshalAs(UnmanagedType.Interface)] out IEnumConnectionPoints ppEnum);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void FindConnectionPoint([In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IConnectionPoint ppCP);
    }

    /// <summary>
    /// Advise hands the sink to the platform and returns the cookie that Unadvise takes back.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("B196B286-BAB4-101A-B69C-00AA00341D07")]
    [TypeIdentifier]
    public interface IConnectionPoint
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetConnectionInterface(out Guid pIID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetConnectionPointContainer([MarshalAs(UnmanagedType.Interface)] out IConnectionPointContainer ppCPC);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Advise([In, MarshalAs(UnmanagedType.IUnknown)] object pUnkSink, out uint pdwCookie);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Unadvise([In] uint dwCookie);
    }

    /// <summary>
    /// Command IDs of the AT-command device service {2D0C12C9-0E6A-495A-915C-8D174FE5D63C}; the
    /// AT command text goes out on the raw output channel.
    /// </summary>
    public enum DEVICE_COMMAND : uint
    {
        RawOutputChannel = 1,
    }

    /// <summary>
    /// Values of IMbnDeviceService.IsCommandSessionOpen.
    /// </summary>
    public enum MBN_COMMAND_SESSION_MODE
    {
        OPEN = 1,
    }

    /// <summary>
    /// MBIM context activation states; numeric values follow the MBIM specification.
    /// </summary>
    public enum MBIM_ACTIVATION_STATE
    {
    }

}
