using MbnApi;
using System;

namespace PrivaLor
{
    /// <summary>
    /// Each sink advises itself on the connection point it is given and passes the callbacks the
    /// service handles on to its delegates; Dispose unadvises it. A null delegate means the
    /// callback is ignored, like the callbacks no delegate is given for.
    /// </summary>
    public abstract class MbnEventsSinkBase : IDisposable
    {
        private IConnectionPoint m_ConnectionPoint;
        private uint m_Cookie;

        protected void Advise(IConnectionPoint connectionPoint)
        {
            m_ConnectionPoint = connectionPoint;
            m_ConnectionPoint.Advise(this, out m_Cookie);
        }

        public void Dispose()
        {
            if (m_ConnectionPoint != null)
            {
                m_ConnectionPoint.Unadvise(m_Cookie);
                m_ConnectionPoint = null;
            }
        }
    }

    public class InterfaceManagerEventsSink : MbnEventsSinkBase, IMbnInterfaceManagerEvents
    {
        private readonly OnInterfaceArrivalHandler m_OnInterfaceArrival;
        private readonly OnInterfaceRemovalHandler m_OnInterfaceRemoval;

        public InterfaceManagerEventsSink(OnInterfaceArrivalHandler onInterfaceArrival, OnInterfaceRemovalHandler onInterfaceRemoval, IConnectionPoint connectionPoint)
        {
            m_OnInterfaceArrival = onInterfaceArrival;
            m_OnInterfaceRemoval = onInterfaceRemoval;
            Advise(connectionPoint);
        }

        public void OnInterfaceArrival(IMbnInterface newInterface) { m_OnInterfaceArrival?.Invoke(newInterface); }
        public void OnInterfaceRemoval(IMbnInterface oldInterface) { m_OnInterfaceRemoval?.Invoke(oldInterface); }
    }

    public class InterfaceEventsSink : MbnEventsSinkBase, IMbnInterfaceEvents
    {
        private readonly OnReadyStateChangeHandler m_OnReadyStateChange;
        private readonly OnHomeProviderAvailableHandler m_OnHomeProviderAvailable;

        public InterfaceEventsSink(OnReadyStateChangeHandler onReadyStateChange, OnHomeProviderAvailableHandler onHomeProviderAvailable, IConnectionPoint connectionPoint)
        {
            m_OnReadyStateChange = onReadyStateChange;
            m_OnHomeProviderAvailable = onHomeProviderAvailable;
            Advise(connectionPoint);
        }

        public void OnInterfaceCapabilityAvailable(IMbnInterface newInterface) { }
        public void OnSubscriberInformationChange(IMbnInterface newInterface) { }
        public void OnReadyStateChange(IMbnInterface newInterface) { m_OnReadyStateChange?.Invoke(newInterface); }
        public void OnEmergencyModeChange(IMbnInterface newInterface) { }
        public void OnHomeProviderAvailable(IMbnInterface newInterface) { m_OnHomeProviderAvailable?.Invoke(newInterface); }
        public void OnPreferredProvidersChange(IMbnInterface newInterface) { }
        public void OnSetPreferredProvidersComplete(IMbnInterface newInterface, uint requestID, int status) { }
        public void OnScanNetworkComplete(IMbnInterface newInterface, uint requestID, int status) { }
    }

    public class ConnectionEventsSink : MbnEventsSinkBase, IMbnConnectionEvents
    {
        private readonly OnConnectCompleteHandler m_OnConnectComplete;
        private readonly OnDisconnectCompleteHandler m_OnDisconnectComplete;

        public ConnectionEventsSink(OnConnectCompleteHandler onConnectComplete, OnDisconnectCompleteHandler onDisconnectComplete, IConnectionPoint connectionPoint)
        {
            m_OnConnectComplete = onConnectComplete;
            m_OnDisconnectComplete = onDisconnectComplete;
            Advise(connectionPoint);
        }

        public void OnConnectComplete(IMbnConnection newConnection, uint requestID, int status) { m_OnConnectComplete?.Invoke(newConnection, requestID, status); }
        public void OnDisconnectComplete(IMbnConnection newConnection, uint requestID, int status) { m_OnDisconnectComplete?.Invoke(newConnection, requestID, status); }
        public void OnConnectStateChange(IMbnConnection newConnection) { }
        public void OnVoiceCallStateChange(IMbnConnection newConnection) { }
    }

    public class RegistrationEventsSink : MbnEventsSinkBase, IMbnRegistrationEvents
    {
        private readonly OnSetRegisterModeCompleteHandler m_OnSetRegisterModeComplete;
        private readonly OnRegisterStateChangeHandler m_OnRegisterStateChange;

        public RegistrationEventsSink(OnSetRegisterModeCompleteHandler onSetRegisterModeComplete, OnRegisterStateChangeHandler onRegisterStateChange, IConnectionPoint connectionPoint)
        {
            m_OnSetRegisterModeComplete = onSetRegisterModeComplete;
            m_OnRegisterStateChange = onRegisterStateChange;
            Advise(connectionPoint);
        }

        public void OnRegisterModeAvailable(IMbnRegistration newInterface) { }
        public void OnRegisterStateChange(IMbnRegistration newInterface) { m_OnRegisterStateChange?.Invoke(newInterface); }
        public void OnPacketServiceStateChange(IMbnRegistration newInterface) { }
        public void OnSetRegisterModeComplete(IMbnRegistration newInterface, uint requestID, int status) { m_OnSetRegisterModeComplete?.Invoke(newInterface, requestID, status); }
    }

    public class RadioEventsSink : MbnEventsSinkBase, IMbnRadioEvents
    {
        private readonly OnSetSoftwareRadioStateCompleteHandler m_OnSetSoftwareRadioStateComplete;
        private readonly OnRadioStateChangeHandler m_OnRadioStateChange;

        public RadioEventsSink(OnSetSoftwareRadioStateCompleteHandler onSetSoftwareRadioStateComplete, OnRadioStateChangeHandler onRadioStateChange, IConnectionPoint connectionPoint)
        {
            m_OnSetSoftwareRadioStateComplete = onSetSoftwareRadioStateComplete;
            m_OnRadioStateChange = onRadioStateChange;
            Advise(connectionPoint);
        }

        public void OnRadioStateChange(IMbnRadio newInterface) { m_OnRadioStateChange?.Invoke(newInterface); }
        public void OnSetSoftwareRadioStateComplete(IMbnRadio newInterface, uint requestID, int status) { m_OnSetSoftwareRadioStateComplete?.Invoke(newInterface, requestID, status); }
    }

    public class DeviceServicesEventsSink : MbnEventsSinkBase, IMbnDeviceServicesEvents
    {
        private readonly OnOpenCommandSessionCompleteHandler m_OnOpenCommandSessionComplete;
        private readonly OnCloseCommandSessionCompleteHandler m_OnCloseCommandSessionComplete;
        private readonly OnQueryCommandCompleteHandler m_OnQueryCommandComplete;

        public DeviceServicesEventsSink(OnOpenCommandSessionCompleteHandler onOpenCommandSessionComplete, OnCloseCommandSessionCompleteHandler onCloseCommandSessionComplete,
            OnQueryCommandCompleteHandler onQueryCommandComplete, IConnectionPoint connectionPoint)
        {
            m_OnOpenCommandSessionComplete = onOpenCommandSessionComplete;
            m_OnCloseCommandSessionComplete = onCloseCommandSessionComplete;
            m_OnQueryCommandComplete = onQueryCommandComplete;
            Advise(connectionPoint);
        }

        public void OnQuerySupportedCommandsComplete(IMbnDeviceService deviceService, Array commandIDList, int status, uint requestID) { }
        public void OnOpenCommandSessionComplete(IMbnDeviceService deviceService, int status, uint requestID) { m_OnOpenCommandSessionComplete?.Invoke(deviceService, status, requestID); }
        public void OnCloseCommandSessionComplete(IMbnDeviceService deviceService, int status, uint requestID) { m_OnCloseCommandSessionComplete?.Invoke(deviceService, status, requestID); }
        public void OnSetCommandComplete(IMbnDeviceService deviceService, uint responseID, Array deviceServiceData, int status, uint requestID) { }
        public void OnQueryCommandComplete(IMbnDeviceService deviceService, uint responseID, Array deviceServiceData, int status, uint requestID) { m_OnQueryCommandComplete?.Invoke(deviceService, responseID, deviceServiceData, status, requestID); }
        public void OnEventNotification(IMbnDeviceService deviceService, uint eventID, Array deviceServiceData) { }
        public void OnOpenDataSessionComplete(IMbnDeviceService deviceService, int status, uint requestID) { }
        public void OnCloseDataSessionComplete(IMbnDeviceService deviceService, int status, uint requestID) { }
        public void OnWriteDataComplete(IMbnDeviceService deviceService, int status, uint requestID) { }
        public void OnReadData(IMbnDeviceService deviceService, Array deviceServiceData) { }
        public void OnInterfaceStateChange(string InterfaceID, MBN_DEVICE_SERVICES_INTERFACE_STATE stateChange) { }
    }
}
