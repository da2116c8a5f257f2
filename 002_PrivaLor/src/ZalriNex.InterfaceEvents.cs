/*
 * Handles mobile broadband COM events for the service. Four helpers look up event connection
 * points on the device-services, connection and interface managers, picking each by the GUID of an
 * events interface. The handlers react to module arrival and removal, connect and disconnect
 * completion, and home-provider availability, writing each to the console, the log file and the
 * two event logs. Arrival and removal flip the getOnArrival/getOnRemoval flags and may move
 * switchState. Removal also releases the QMI handle, stops the timers and clears m_MbnInterface,
 * which the home-provider handler sets again.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using wmiFunctions;
using System.Management;

namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        /// <summary>
        /// m_MbnDeviceServicesManager must be set before this runs, because the `as` cast yields
        /// null when the object is null or does not implement IConnectionPointContainer.
        /// </summary>
        private MbnApi.IConnectionPoint GetMbnDeviceServicesEventsConnectionPoint()
        {
            var icpc = (this.m_MbnDeviceServicesManager as MbnApi.IConnectionPointContainer);
            Guid guid = typeof(MbnApi.IMbnDeviceServicesEvents).GUID;
            MbnApi.IConnectionPoint iConnectionPoint;
            // Type.GUID reads the interop interface's IID, and FindConnectionPoint takes it by ref
            // to match the COM signature, which passes a pointer to the IID.
            icpc.FindConnectionPoint(ref guid, out iConnectionPoint);
            return iConnectionPoint;
        }

        /// <summary>
        /// The same lookup as above, on m_MbnConnectionManager for connect and disconnect
        /// completion events.
        /// </summary>
        private MbnApi.IConnectionPoint GetMbnConnectionEventsConnectionPoint()
        {
            var icpc = (this.m_MbnConnectionManager as MbnApi.IConnectionPointContainer);
            Guid guid = typeof(MbnApi.IMbnConnectionEvents).GUID;
            MbnApi.IConnectionPoint iConnectionPoint;
            icpc.FindConnectionPoint(ref guid, out iConnectionPoint);
            return iConnectionPoint;
        }

        /// <summary>
        /// The registration and radio helpers query the same m_MbnInterfaceManager container, and
        /// only the GUID decides which connection point comes back.
        /// </summary>
        private MbnApi.IConnectionPoint GetMbnRegistrationEventsConnectionPoint()
        {
            var icpc = (this.m_MbnInterfaceManager as MbnApi.IConnectionPointContainer);
            Guid guid = typeof(MbnApi.IMbnRegistrationEvents).GUID;
            MbnApi.IConnectionPoint iConnectionPoint;
            icpc.FindConnectionPoint(ref guid, out iConnectionPoint);
            return iConnectionPoint;
        }

        private MbnApi.IConnectionPoint GetMbnRadioEventsConnectionPoint()
        {
            var icpc = (this.m_MbnInterfaceManager as MbnApi.IConnectionPointContainer);
            Guid guid = typeof(MbnApi.IMbnRadioEvents).GUID;
            MbnApi.IConnectionPoint iConnectionPoint;
            icpc.FindConnectionPoint(ref guid, out iConnectionPoint);
            return iConnectionPoint;
        }

        private void ProcessOnInterfaceArrival(MbnApi.IMbnInterface newInterface)
        {
            // GetReadyState is called again for each log line, so the lines can show different
            // states if the device changes between calls.
            System.Console.WriteLine("ProcessOnInterfaceArrival switchState: " + switchState.ToString() + ", state: " + newInterface.GetReadyState().ToString());
            //---PRISM_RallaNex_FIRST_INSERT_TO_RESET_SWITCH_MODE_TO_USB_110352_20211216 #S
            //---WMI_Service_Lite_for_RallaNex #S
            PrivaLor.Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] ProcessOnInterfaceArrival switchState: " + switchState.ToString() + ", state: " + newInterface.GetReadyState().ToString());
            // The two logs use separate event-id schemes: a named constant in eventLog1 and the
            // literal 1001 in eventLog2.
            eventLog1.WriteEntry("The module is arrival. switchState: " + switchState.ToString() + ", state: " + newInterface.GetReadyState().ToString(), System.Diagnostics.EventLogEntryType.Information, APPEVENTS_MODULE_DETECTED);
            eventLog2.WriteEntry("The module is arrival. switchState: " + switchState.ToString() + ", state: " + newInterface.GetReadyState().ToString(), System.Diagnostics.EventLogEntryType.Information, 1001);
            //---WMI_Service_Lite_for_RallaNex #E
            //---PRISM_RallaNex_FIRST_INSERT_TO_RESET_SWITCH_MODE_TO_USB_110352_20211216 #E
            getOnArrival = true;
            // Arrival and removal keep these two flags opposite: arrival sets getOnArrival and
            // clears getOnRemoval, and removal does the reverse.
            getOnRemoval = false;
            // The module is back after the flash or reset this service made: the check after
            // flashing (ProcessOnReadyStateChange) takes over from here.
            if (switchState == SwitchState.Rebooting || switchState == SwitchState.DownloadDone || switchState == SwitchState.Completed)
                switchState = SwitchState.Uninstalled;
        }

        private void ProcessOnInterfaceRemoval(MbnApi.IMbnInterface oldInterface)
        {
            System.Console.WriteLine("ProcessOnInterfaceRemoval");
            //---PRISM_RallaNex_FIRST_INSERT_TO_RESET_SWITCH_MODE_TO_USB_110352_20211216 #S
            PrivaLor.Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] ProcessOnInterfaceRemoval *****");
            //---PRISM_RallaNex_FIRST_INSERT_TO_RESET_SWITCH_MODE_TO_USB_110352_20211216 #E
            eventLog1.WriteEntry("The module is removal.", System.Diagnostics.EventLogEntryType.Information, APPEVENTS_MODULE_REMOVED);
            // eventLog1 always records a plain removal, while eventLog2 records a crash (Error,
            // 9001) when GetRamDump returns true and a removal (1002) otherwise.
            if (GetRamDump())
                eventLog2.WriteEntry("The module is crash.", System.Diagnostics.EventLogEntryType.Error, 9001);
            else
                eventLog2.WriteEntry("The module is removal.", System.Diagnostics.EventLogEntryType.Information, 1002);
            // Only the AT and DM port bits are compared, so the state is kept once both ports were
            // seen; otherwise a pending USB composition switch or EFS download, or the reset of
            // the pass after flashing (Uninstalled), also keeps it, and any other removal drops
            // back to None.
            if ((matchedFound & MatchedFound.Matched) != (MatchedFound.DataPortAt|MatchedFound.DataPortDm) && setUsbcomp == false && IsEfsDownloaded() == false && switchState != SwitchState.SwitchToUsbComp && switchState != SwitchState.Uninstalled)
            {
                // If only the AT bit was matched, the masked value equals DataPortAt alone, not
                // AT|DM. With no switch or download pending and a state such as Completed, the
                // state then drops to None.
                switchState = SwitchState.None;
            }
            getOnRemoval = true;
            // removalCount only grows here; nothing in these handlers resets it.
            removalCount++;
            getOnArrival = false;
            //---WMI_Service_Lite_for_RallaNex
            if (_handle != IntPtr.Zero)
            {
                // Zeroing the handle after Disconnect means a later removal skips the disconnect,
                // because the check above fails.
                PrivaLor.Utility.QMI.Disconnect(_handle);
                _handle = IntPtr.Zero;
            }
            // timer is stopped unconditionally, but pcinfoTimer is stopped, and its stored handler
            // detached, only when it is enabled.
            timer.Stop();
            if (pcinfoTimer.Enabled)
            {
                pcinfoTimer.Stop();
                if (pcinfoTimerHandler != null)
                pcinfoTimer.Elapsed -= pcinfoTimerHandler;
            }
            // Clearing the interface stops later code from using the removed device through it;
            // ProcessOnHomeProviderAvailable assigns it again.
            m_MbnInterface = null;
        }

        private void ProcessOnConnectComplete(MbnApi.IMbnConnection connection, uint requestId, int status)
        {
            // A status of 0 is success; a failed completion is ignored and leaves no log entry.
            if (0 == status)
            {
                System.Console.WriteLine("ProcessOnConnectComplete");
                eventLog2.WriteEntry("The module is connection.", System.Diagnostics.EventLogEntryType.Information, 1003);
            }
        }

        private void ProcessOnDisconnectComplete(MbnApi.IMbnConnection connection, uint requestId, int status)
        {
            if (0 == status)
            {
                System.Console.WriteLine("ProcessOnDisconnectComplete");
                // Unlike the connect entry, which uses the literal 1003, this entry uses a named
                // event id.
                eventLog2.WriteEntry("The module is disconnection.", System.Diagnostics.EventLogEntryType.Information, SYSEVENTS_MODULE_DISCONNECT);
            }
        }

        /*********
        * MbnCOM IMbnRegistrationEvents.SimStateChange
        * MbnCOM IMbnRegistrationEvents.RegistrationStateChange
        * MbnCOM IMbnRegistrationEvents.PinStateChange
        * MbnCOM IMbnRegistrationEvents.ProviderChange
        * MbnCOM IMbnRegistrationEvents.PendingProvidersChange
        * MbnCOM IMbnRegistrationEvents.VisibleProvidersChange
        *********/
        private void ProcessOnHomeProviderAvailable(MbnApi.IMbnInterface intface)
        {
            System.Console.WriteLine("ProcessOnHomeProviderAvailable switchState: " + switchState.ToString() + ", state: " + intface.GetReadyState().ToString());
            PrivaLor.Utility.Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] ProcessOnHomeProviderAvailable ***** switchState: " + switchState.ToString() + ", state: " + intface.GetReadyState().ToString());
            // The interface is stored before the try, so it stays set even if reading the provider
            // throws.
            m_MbnInterface = intface;
            try
            {
                // The off state is excluded along with SIM-not-inserted and failure, because the
                // home provider cannot be read in those states; the state is queried afresh for
                // each test.
                if (m_MbnInterface.GetReadyState() != MbnApi.MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED && m_MbnInterface.GetReadyState() != MbnApi.MBN_READY_STATE.MBN_READY_STATE_FAILURE && m_MbnInterface.GetReadyState() != MbnApi.MBN_READY_STATE.MBN_READY_STATE_OFF)
                {
                    String strHomeProvide;
                    String strHomeProvideID;
                    // GetHomeProvider is called once for each field, so the name and the ID come
                    // from two separate COM queries.
                    strHomeProvide = m_MbnInterface.GetHomeProvider().providerName;
                    strHomeProvideID = m_MbnInterface.GetHomeProvider().providerID;
                    eventLog2.WriteEntry("Home Provider: " + strHomeProvide + "\nProvider ID: " + strHomeProvideID, System.Diagnostics.EventLogEntryType.Information, SYSEVENTS_MODULE_PROVIDER_INFO);
                }
            }
            catch (Exception e)
            {
                // Failures go only to the console, so no event-log entry records that the provider
                // could not be read.
                System.Console.WriteLine("Exception Message , " + e.Message);
            }
        }
    }
}
