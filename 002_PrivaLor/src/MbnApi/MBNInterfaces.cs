using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{

    /// <summary>
    /// COM interop declaration; the Guid must match the interface ID registered by the platform, or
    /// the cast from the manager object fails with E_NOINTERFACE.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCBBBAB6-201B-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnInterfaceManager
    {
        /// <summary>
        /// Vtable slots follow declaration order, so methods in these interfaces must never be
        /// reordered, inserted or removed even when unused.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IMbnInterface GetInterface([In, MarshalAs(UnmanagedType.LPWStr)] string InterfaceID);
        /// <summary>
        /// Returns a SAFEARRAY of IUnknown marshalled as IMbnInterface; an empty array, not null,
        /// is expected when no modem is present.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN,
                                SafeArrayUserDefinedSubType = typeof(IMbnInterface))]
        Array GetInterfaces();
    }

    /// <summary>
    /// Implemented by the service and registered through a connection point; arrival and removal
    /// arrive on a COM thread, not the caller's.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCBBBAB6-201C-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnInterfaceManagerEvents
    {
        /// <summary>
        /// Both callbacks must stay declared in this order because the platform calls them by slot
        /// position.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnInterfaceArrival([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface newInterface);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnInterfaceRemoval([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface oldInterface);
    }

    /// <summary>
    /// Only the members this service uses are declared, so the ones shown must keep their vtable
    /// positions in their existing order; the _VtblGap placeholders hold the slots of the unused
    /// members between them, one slot each.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCBBBAB6-2001-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnInterface
    {
        /// <summary>
        /// Returned as a BSTR; this ID is the key used to look up a device services context for the
        /// same modem.
        /// </summary>
        [DispId(0x140e)]
        string InterfaceID
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// The slots of GetInterfaceCapability and GetSubscriberInformation, which are not called.
        /// </summary>
        void _VtblGap1_1();
        void _VtblGap2_1();

        /// <summary>
        /// Callers should treat any value outside the declared enum range as unknown rather than
        /// casting blindly.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        MBN_READY_STATE GetReadyState();

        /// <summary>
        /// The slot of InEmergencyMode, which is not called.
        /// </summary>
        void _VtblGap3_1();

        /// <summary>
        /// Returns the struct by value; its two BSTR fields are freed by the marshaller after the
        /// copy.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        MBN_PROVIDER GetHomeProvider();
    }

    /// <summary>
    /// Numeric values must match the native enum because they cross the COM boundary as plain
    /// integers.
    /// </summary>
    [Guid("532A3FE4-BDE6-11DC-A8A8-001321F1405F")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_RADIO")]
    public enum MBN_RADIO
    {
        MBN_RADIO_OFF = 0,
        MBN_RADIO_ON = 1,
    }

    /// <summary>
    /// Software and hardware radio states are read separately; the radio is usable only when both
    /// are MBN_RADIO_ON.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCCCCAB6-201F-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnRadio
    {
        /// <summary>
        /// Read-only here; changing the software state completes asynchronously through
        /// IMbnRadioEvents.
        /// </summary>
        [DispId(0x1503)]
        MBN_RADIO SoftwareRadioState
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
        [DispId(0x1504)]
        MBN_RADIO HardwareRadioState
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCDDDAB6-201F-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnRadioEvents
    {
        /// <summary>
        /// Stays on OnRadioStateChange below; the attribute applies across the blank line.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]

        void OnRadioStateChange([In, MarshalAs(UnmanagedType.Interface)] IMbnRadio newInterface);
        /// <summary>
        /// status is an HRESULT, and requestID matches the ID returned when the request was issued.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnSetSoftwareRadioStateComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnRadio newInterface, [In] uint requestID, [In, MarshalAs(UnmanagedType.Error)] int status);
    }

    /// <summary>
    /// Only GetRegisterState is declared; it must remain the first slot after IUnknown.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCBBBAB6-2009-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnRegistration
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        MBN_REGISTER_STATE GetRegisterState();
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCBBBAB6-200A-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnRegistrationEvents
    {
        /// <summary>
        /// All four callbacks must be declared even if ignored, since the sink is called by slot
        /// position.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnRegisterModeAvailable([In, MarshalAs(UnmanagedType.Interface)] IMbnRegistration newInterface);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnRegisterStateChange([In, MarshalAs(UnmanagedType.Interface)] IMbnRegistration newInterface);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnPacketServiceStateChange([In, MarshalAs(UnmanagedType.Interface)] IMbnRegistration newInterface);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnSetRegisterModeComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnRegistration newInterface, [In] uint requestID, [In, MarshalAs(UnmanagedType.Error)] int status);
    }

    /// <summary>
    /// HOME, ROAMING and PARTNER are the registered states; SEARCHING, DENIED, DEREGISTERED and
    /// NONE mean no network service.
    /// </summary>
    [Guid("DCBBBAB6-6009-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_REGISTER_STATE")]
    public enum MBN_REGISTER_STATE
    {
        MBN_REGISTER_STATE_NONE = 0,
        MBN_REGISTER_STATE_DEREGISTERED = 1,
        MBN_REGISTER_STATE_SEARCHING = 2,
        MBN_REGISTER_STATE_HOME = 3,
        MBN_REGISTER_STATE_ROAMING = 4,
        MBN_REGISTER_STATE_PARTNER = 5,
        MBN_REGISTER_STATE_DENIED = 6,
    }

    /// <summary>
    /// Pack = 4 must match the native layout; a different packing shifts providerName and
    /// dataClass.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [Guid("DCBBBAB6-9005-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_PROVIDER")]
    public struct MBN_PROVIDER
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string providerID;
        /// <summary>
        /// providerState and dataClass are native bit flags kept as uint, not as enums.
        /// </summary>
        public uint providerState;
        [MarshalAs(UnmanagedType.BStr)]
        public string providerName;
        public uint dataClass;
    }

    /// <summary>
    /// Eight callbacks in fixed order; a sink that omits or reorders one receives calls on the
    /// wrong method.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DCBBBAB6-2002-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier]
    public interface IMbnInterfaceEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnInterfaceCapabilityAvailable([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface newInterface);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnSubscriberInformationChange([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface newInterface);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnReadyStateChange([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface newInterface);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnEmergencyModeChange([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface newInterface);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnHomeProviderAvailable([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface newInterface);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnPreferredProvidersChange([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface newInterface);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnSetPreferredProvidersComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface newInterface, [In] uint requestID, [In, MarshalAs(UnmanagedType.Error)] int status);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnScanNetworkComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface newInterface, [In] uint requestID, [In, MarshalAs(UnmanagedType.Error)] int status);
    }

    /// <summary>
    /// Only INITIALIZED means the modem is ready for registration and device service calls.
    /// </summary>
    [Guid("DCBBBAB6-6003-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_READY_STATE")]
    public enum MBN_READY_STATE
    {
        MBN_READY_STATE_OFF = 0,
        MBN_READY_STATE_INITIALIZED = 1,
        MBN_READY_STATE_SIM_NOT_INSERTED = 2,
        MBN_READY_STATE_BAD_SIM = 3,
        MBN_READY_STATE_FAILURE = 4,
        MBN_READY_STATE_NOT_ACTIVATED = 5,
        MBN_READY_STATE_DEVICE_LOCKED = 6,
        MBN_READY_STATE_DEVICE_BLOCKED = 7,
        MBN_READY_STATE_NO_ESIM_PROFILE = 8
    }

    /// <summary>
    /// The service ID passed in is the InterfaceID string from IMbnInterface.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("20A26258-6811-4478-AC1D-13324E45E41C")]
    [TypeIdentifier]
    public interface IMbnDeviceServicesManager
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IMbnDeviceServicesContext GetDeviceServicesContext([In, MarshalAs(UnmanagedType.BStr)] string networkInterfaceID);
    }

    /// <summary>
    /// Unlike the other event sinks, status comes before requestID in most callbacks here, so
    /// parameters must not be reordered.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0A900C19-6824-4E97-B76E-CF239D0CA642")]
    [TypeIdentifier]
    public interface IMbnDeviceServicesEvents
    {
        /// <summary>
        /// commandIDList arrives as a SAFEARRAY of command IDs and may be empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnQuerySupportedCommandsComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] Array commandIDList, [In, MarshalAs(UnmanagedType.Error)] int status, [In] uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnOpenCommandSessionComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In, MarshalAs(UnmanagedType.Error)] int status, [In] uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnCloseCommandSessionComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In, MarshalAs(UnmanagedType.Error)] int status, [In] uint requestID);
        /// <summary>
        /// deviceServiceData is a byte SAFEARRAY carrying the vendor-specific response payload.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnSetCommandComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] uint responseID, [In] Array deviceServiceData, [In, MarshalAs(UnmanagedType.Error)] int status, [In] uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnQueryCommandComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] uint responseID, [In] Array deviceServiceData, [In, MarshalAs(UnmanagedType.Error)] int status, [In] uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnEventNotification([In, MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] uint eventID, [In] Array deviceServiceData);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnOpenDataSessionComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In, MarshalAs(UnmanagedType.Error)] int status, [In] uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnCloseDataSessionComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In, MarshalAs(UnmanagedType.Error)] int status, [In] uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnWriteDataComplete([In, MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In, MarshalAs(UnmanagedType.Error)] int status, [In] uint requestID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnReadData([In, MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] Array deviceServiceData);
        /// <summary>
        /// Reports device-service-capable interfaces appearing or going away, keyed by InterfaceID
        /// rather than an interface pointer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnInterfaceStateChange([In, MarshalAs(UnmanagedType.BStr)] string InterfaceID, [In] MBN_DEVICE_SERVICES_INTERFACE_STATE stateChange);
    }

    /// <summary>
    /// Two values only; any other value should be ignored.
    /// </summary>
    [Guid("386077A0-275B-45B6-9B32-C343A6749E86")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_DEVICE_SERVICES_INTERFACE_STATE")]
    public enum MBN_DEVICE_SERVICES_INTERFACE_STATE
    {
        MBN_DEVICE_SERVICES_CAPABLE_INTERFACE_ARRIVAL = 0,
        MBN_DEVICE_SERVICES_CAPABLE_INTERFACE_REMOVAL = 1
    }


}
