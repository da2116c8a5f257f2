using MbnApi;
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using PrivaLor.Utility;

namespace PrivaLor
{
    /// <summary>
    /// The delegates mirror the COM event signatures, so handlers receive the same arguments and
    /// order as the sink.
    /// </summary>
    public delegate void OnRegisterStateChangeHandler(IMbnRegistration newInterface);

    public delegate void OnHomeProviderAvailableHandler(IMbnInterface newInterface);

    /// <summary>
    /// requestId links each completion to the call that started it; status is an HRESULT.
    /// </summary>
    public delegate void OnConnectCompleteHandler(IMbnConnection connection, uint requestId, int status);
    public delegate void OnDisconnectCompleteHandler(IMbnConnection connection, uint requestId, int status);

    public delegate void OnSetSoftwareRadioStateCompleteHandler(IMbnRadio newInterface, uint requestId, int status);

    public delegate void OnRadioStateChangeHandler(IMbnRadio newInterface);

    public delegate void OnReadyStateChangeHandler(IMbnInterface newInterface);

    public delegate void OnSetRegisterModeCompleteHandler(IMbnRegistration newInterface, uint requestId, int status);

    public delegate void OnInterfaceArrivalHandler(IMbnInterface newInterface);

    public delegate void OnInterfaceRemovalHandler(IMbnInterface oldInterface);

    /// <summary>
    /// These keep the device-services argument order, with status before requestId.
    /// </summary>
    public delegate void OnOpenCommandSessionCompleteHandler(IMbnDeviceService mbnDeviceService, int status, uint requestId);
    public delegate void OnCloseCommandSessionCompleteHandler(IMbnDeviceService mbnDeviceService, int status, uint requestId);
    public delegate void OnQueryCommandCompleteHandler(IMbnDeviceService mbnDeviceService, uint responseId, Array deviceServiceData, int status, uint requestId);

}

namespace PrivaLor.Utility
{
    /// <summary>
    /// Stages of writing firmware, in the order they are normally entered; IDLE means no transfer
    /// is in progress.
    /// </summary>
    public enum State
    {
        IDLE,
        SAHARA_STAGE,
        FIREHOSE_INIT,
        FIREHOSE_PING,
        FIREHOSE_CONFIG,
        FIREHOSE_STGINFO,
        FIREHOSE_ERASE,
        FIREHOSE_PROGRAM,
        FIREHOSE_PATCH,
        FIREHOSE_READ_FH,
        FIREHOSE_RESET
    }
}
