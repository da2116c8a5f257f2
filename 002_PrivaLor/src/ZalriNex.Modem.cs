using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using PrivaLor.Utility;

namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        private MbnApi.IConnectionPoint GetMbnInterfaceManagerEventsConnectionPoint()
        {
            var icpc = (this.m_MbnInterfaceManager as MbnApi.IConnectionPointContainer);
            Guid guid = typeof(MbnApi.IMbnInterfaceManagerEvents).GUID;
            MbnApi.IConnectionPoint iConnectionPoint;
            icpc.FindConnectionPoint(ref guid, out iConnectionPoint);
            return iConnectionPoint;
        }

        private MbnApi.IConnectionPoint GetMbnInterfaceEventsConnectionPoint()
        {
            var icpc = (this.m_MbnInterfaceManager as MbnApi.IConnectionPointContainer);
            Guid guid = typeof(MbnApi.IMbnInterfaceEvents).GUID;
            MbnApi.IConnectionPoint iConnectionPoint;
            icpc.FindConnectionPoint(ref guid, out iConnectionPoint);
            return iConnectionPoint;
        }

        /// <summary>
        /// Sends one AT command over the MBIM device service and returns the reply lines, ending
        /// with OK or ERROR; an empty list when the modem gave no reply. DoATCommand runs on its own
        /// thread and queues the command on atQ; the reply handler fills in the head of atQ, and
        /// the command is taken off the queue here. Commands go one at a time, because the reply is
        /// matched against the head of the queue.
        /// </summary>
        private List<string> executeATCmd(string cmd, bool writeLog = true)
        {
            lock (atQ)
            {
                this.writeLog = writeLog;
                Thread thread = new Thread(DoATCommand);
                thread.Start(cmd);
                thread.Join();

                List<string> response = null;
                if (atQ.Count > 0)
                    response = atQ.Dequeue().response;
                return response ?? new List<string>();
            }
        }

        /// <summary>
        /// The AT port is ready once a plain "at" is answered with OK.
        /// </summary>
        private bool IsAtCmdReady()
        {
            return executeATCmd("at", true).Contains("OK");
        }

        /// <summary>
        /// The module is in MBIM mode when an MBN interface is given or the manager lists one; the
        /// interface comes back in interfaceOrId. Otherwise an RmNet network adapter of the module
        /// means RmNet mode, and its adapter GUID comes back instead.
        /// </summary>
        private ModuleMode GetModuleMode(out object interfaceOrId, MbnApi.IMbnInterface intface = null)
        {
            interfaceOrId = null;
            try
            {
                if (intface == null && m_MbnInterfaceManager != null)
                {
                    Array interfaces = m_MbnInterfaceManager.GetInterfaces();
                    if (interfaces != null && interfaces.Length > 0)
                        intface = interfaces.GetValue(0) as MbnApi.IMbnInterface;
                }
                if (intface != null)
                {
                    interfaceOrId = intface;
                    return ModuleMode.Mbim;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(ParseExceptionCode(e));
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ParseExceptionCode(e));
            }

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.Description.IndexOf("RmNet", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    interfaceOrId = nic.Id;
                    return ModuleMode.RmNet;
                }
            }
            return ModuleMode.Unknown;
        }

        /// <summary>
        /// A module in RmNet mode has no MBIM device service for AT commands, so it is moved over
        /// QMI: the USB composition becomes the MBIM default 1010 and the module is reset
        /// to come back as an MBIM interface.
        /// </summary>
        private void SetRmnetToMbim(string rmnetIFGUID)
        {
            eQCWWANError result = QMI.SetUSBComposition(_handle, "1010");
            Console.WriteLine("SetRmnetToMbim " + rmnetIFGUID + ": " + result);
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] SetRmnetToMbim " + rmnetIFGUID + ": " + result);
            if (result == eQCWWANError.QCWWAN_ERR_NONE)
                QMI.SetOperatingMode(rmnetIFGUID, (uint)QLib.MBIM_DEVICE_OPERATING_MODES.RESET);
        }

        /// <summary>
        /// Reads the model name of the module into modelNameInModule: the reply line of at+cgmm.
        /// </summary>
        private void GetModelName()
        {
            foreach (string line in executeATCmd("at+cgmm", true))
            {
                if (line.Length == 0 || line.StartsWith("at+cgmm", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (line.CompareTo("OK") == 0 || line.CompareTo("ERROR") == 0)
                    break;
                modelNameInModule = line.Trim();
                Global.modelName = modelNameInModule;
            }
            Console.WriteLine("modelNameInModule: " + modelNameInModule);
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] modelNameInModule: " + modelNameInModule);
        }

        /// <summary>
        /// Turns a string of hex digit pairs into bytes, first pair first: "1A2B" gives 0x1A 0x2B.
        /// </summary>
        private static byte[] StringToByteArray(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Undoes the HDLC escaping of a diag frame: 0x7D followed by b stands for b ^ 0x20.
        /// </summary>
        private static byte[] replace_byte_7d(byte[] data)
        {
            List<byte> result = new List<byte>(data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0x7d && i + 1 < data.Length)
                    result.Add((byte)(data[++i] ^ 0x20));
                else
                    result.Add(data[i]);
            }
            return result.ToArray();
        }
    }
}
