/*
 * Talks to a mobile broadband modem in two ways: by AT commands sent through executeATCmd, and by
 * binary frames on a serial port. The MBN device-service callbacks turn each AT reply into a list
 * of lines, store it on the request at the head of atQ and signal autoReset so the waiting sender
 * can continue. The AT helpers parse those lines to track the PC info state, keep the test-profile
 * deletion counters in the registry, read the firmware version, set the IoT disable mode and run
 * the FCC unlock challenge. Outgoing serial frames get an X.25 CRC and a 0x7E terminator.
 * port_DataReceived then parses each reply according to the in-progress value of efsState, so that
 * value must be set before the reply arrives. The handler writes efsResult and the offset and data
 * fields, moves efsState to the matching completed value and signals autoReset.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.Win32;
using PrivaLor.Utility;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;


namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        /// <summary>
        /// Logs the outcome and signals autoReset for any status, so a thread waiting for the
        /// session to open resumes even when opening failed; the status itself is not kept
        /// anywhere.
        /// </summary>
        private void ProcessOnOpenCommandSessionComplete(MbnApi.IMbnDeviceService mbnDeviceService, int status, uint requestId)
        {
            Console.WriteLine(string.Format("ProcessOnOpenCommandSessionComplete, switchState: {0}, status: {1}, requestId: {2}", switchState.ToString(), status, requestId));
            if (writeLog)
            {
                Util.WriteLog(string.Format("[{0}] ProcessOnOpenCommandSessionComplete, switchState: {1}, status: {2}, requestId: {3}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), switchState.ToString(), status, requestId));
            }
            autoReset.Set();
        }

        /// <summary>
        /// Like the open callback, it only logs and signals autoReset; a failed close is visible
        /// only in the console and log output.
        /// </summary>
        private void ProcessOnCloseCommandSessionComplete(MbnApi.IMbnDeviceService mbnDeviceService, int status, uint requestId)
        {
            Console.WriteLine(string.Format("ProcessOnCloseCommandSessionComplete, status: {0}, requestId: {1}", status, requestId));

            if (writeLog)
            {
                Util.WriteLog(string.Format("[{0}] ProcessOnCloseCommandSessionComplete, status: {1}, requestId: {2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), status, requestId));
            }
            autoReset.Set();
        }

        /// <summary>
        /// Handles a reply only when requestId equals the reqId of the request at the head of atQ.
        /// A callback for any other request returns without signalling, so the sender keeps waiting
        /// for its own reply.
        /// </summary>
        private void ProcessOnQueryCommandComplete
            (MbnApi.IMbnDeviceService mbnDeviceService, uint responseId, Array deviceServiceData, int status, uint requestId)
        {
            Console.WriteLine(string.Format("ProcessOnQueryCommandComplete, responseId: {0}, status: {1}, requestId: {2}", responseId, status, requestId));
            if (writeLog)
            {
                Util.WriteLog(string.Format("[{0}] ProcessOnQueryCommandComplete, responseId: {1}, status: {2}, requestId: {3}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), responseId, status, requestId));
            }
            List<string> response = new List<string>();
            if (status == 0 && requestId == atQ.Peek().reqId)
            {
                // The payload is read as a byte array, and the text ends at the first zero byte,
                // or at the end of the array when there is none.
                int index = Array.IndexOf(deviceServiceData, (byte)0);
                index = (index >= 0) ? index : deviceServiceData.Length;
                string str = Encoding.ASCII.GetString((byte[])deviceServiceData, 0, index);
                
                Console.WriteLine("response:\n" + str);
                if (writeLog)
                {
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] response:\n" + str);
                }

                // Example: "at*x?\r\r\n+X: 1\r\n\r\nOK\r\n" splits on '\r' and trims '\n' into
                // "at*x?", "", "+X: 1", "", "OK". Reading stops at OK, so the echo and the empty
                // lines stay in the list.
                foreach (var line in str.Split('\r'))
                {
                    string line2 = line.Trim('\n');
                    // The OK or ERROR line is kept as its own element, so callers can test the
                    // list for "ERROR"; any text after it is dropped.
                    if ((line2.CompareTo("OK") == 0) || (line2.CompareTo("ERROR") == 0))
                    {
                        response.Add(line2);
                        break;
                    }
                    else
                    {
                        response.Add(line2);
                    }
                }

                atQ.Peek().response = response;
                autoReset.Set();
            }
            else if (status != 0 && requestId == atQ.Peek().reqId)
            {
                // A failed status gives an empty list rather than an "ERROR" element, so callers
                // that only look for "ERROR" treat this case as having no error line.
                atQ.Peek().response = new List<string>();
                autoReset.Set();
            }
        }

        /// <summary>
        /// Maps a known HRESULT to a readable message; any other value falls to the default, which
        /// appends the full exception text including its stack trace.
        /// </summary>
        private string ParseExceptionCode(Exception error)
        {
            //Need to handle MBIM_ERROR_NO_DEVICE_SUPPORT , HRESULT == 0X80040154
            //MBIM_ERROR_SERVICE_NOT_ACTIVATED HRESULT == 0X80070426
            //MBIM_ERROR_NO_DEVICE_SUPPORT & MBIM_ERROR_SERVICE_NOT_ACTIVATED
            string errorMessage="";
            switch (error.HResult)
            {
                // unchecked is needed because these values exceed int.MaxValue, while
                // Exception.HResult is a signed int.
                case unchecked((int)0x80070426):
                    errorMessage += "\"The service has not been started\", error code: 0x80070426";
                    errorMessage += "\nPlease start the wwansvc before continuing with sample.";
                    break;
                case unchecked((int)0x80070015):
                    errorMessage += "\"The device is not ready\", error code: 0x80070015";
                    break;
                case unchecked((int)0x80070037):
                    errorMessage += " \"The specified mobile broadband device is no longer available\", error code: 0x80070037";
                    break;
                case unchecked((int)0x800704B6):
                    errorMessage += "\"The network connection profile is corrupted\", error code: 0x800704b6";
                    break;

                case unchecked((int)0x80040154):
                    errorMessage += "\"Class not registered, this might be because of WwanSvc is not supported on particular SKU\", error code: 0x80040154";
                    break;


                case unchecked((int)0x80070490):
                    errorMessage += "\"The given mobile broadband interface or subscriber ID is not present\", error code: 0x80070490";
                    errorMessage += "\nPlease plug in required mobile broadband device before continuing with sample.";
                    break;


                default:
                    errorMessage += "Unexpected exception occured: " + error.ToString();
                    break;

            }

            return errorMessage;
        }

        /// <summary>
        /// Initailize pcinfo state, write current pcinfo to the log
        /// </summary>
        private void CheckPcInfo(bool isInit = false)
        {
            // This local shadows the writeLog field. It only records whether a State line in this
            // reply was logged, and that decides whether the LPM lines that follow are logged too.
            bool writeLog = false;            

            List<string> result = executeATCmd("at*bpcinfo?", false);
            foreach (string line in result)
            {
                if (line.Contains("State:"))
                {
                    // Takes everything after the first seven characters, the length of "State: ",
                    // as the state text.
                    string state = line.Substring("State: ".Length);
                    // On init the state is always logged and stored. Later calls log only when the
                    // text differs from pcInfoState: if "ON" is stored and the reply says "ON"
                    // again, nothing is written.
                    if (isInit)
                    {
                        Console.WriteLine(line);
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + line);
                        // Event 2001 carries the whole reply joined by newlines, not just the
                        // State line.
                        eventLog2.WriteEntry(string.Join("\n", result), EventLogEntryType.Information, 2001);
                        pcInfoState = state;
                        writeLog = true;
                    }
                    else if (state.CompareTo(pcInfoState) != 0)
                    {
                        Console.WriteLine(line);
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + line);
                        eventLog2.WriteEntry(string.Join("\n", result), EventLogEntryType.Information, 2001);
                        pcInfoState = state;                        
                        writeLog = true;
                    }
                }
                else if (line.Contains("LPM voters") || line.Contains("LPM persistence"))
                {
                    // LPM lines are logged only after a logged State line in the same reply; an
                    // LPM line that comes before the State line is never logged.
                    if (writeLog)
                    {
                        Console.WriteLine(line);
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + line);
                    }
                }                
            }
        }

        /// <summary>
        /// Decides from the modem's check result and the registry counters whether to retry
        /// deleting the test profile. Returns 1 only when a delete command was sent and its reply
        /// had no ERROR line; every other path returns 0.
        /// </summary>
        private int DeleteTestProfile()
        {
            string result = "ERROR";
            // A missing registry value reads as 0, which the failure branch below treats as the
            // first failure.
            int deleteCounter = GetRegistryValueOrDefault<int>(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Delete_Counter",
                0, RegistryValueKind.DWord);

            List<string> response = executeATCmd("at*bchktestprof?", true);
            foreach (string line in response)
            {
                if (line.StartsWith("*BCHKTESTPROF:"))
                {
                    // result stays "ERROR" when no line starts with the *BCHKTESTPROF: prefix, so
                    // a command the modem does not know and a missing line take the same branch.
                    result = line.Substring("*BCHKTESTPROF: ".Length);                    
                    break;
                }
            }

            // Unsupported check: the counter is cleared and Testprofile_Deletion_Done is set to 2,
            // with no delete attempt.
            if (result.CompareTo("ERROR") == 0)
            {
                Console.WriteLine("No \"at*bchktestprof?\" command. Exit.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No \"at*bchktestprof?\" command. Exit.");

                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Delete_Counter", 0, RegistryValueKind.DWord);
                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Deletion_Done", 2, RegistryValueKind.DWord);                
            }
            else if (result.CompareTo("1") == 0)
            {
                // A result of "1" clears the counter and sets Testprofile_Deletion_Done to 1.
                Console.WriteLine("The last delete test file successfully.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The last delete test file successfully.");

                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Delete_Counter", 0, RegistryValueKind.DWord);
                SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Deletion_Done", 1, RegistryValueKind.DWord);
            }
            else
            {
                Console.WriteLine("The last delete test file failed.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The last delete test file failed.");

                // Retry countdown: on the first failure the counter 0 becomes 2. On later failures
                // it goes 2 to 1, then 1 to 0, and reaching 0 sets Testprofile_Deletion_Done to 2.
                // A delete is still attempted on every one of these calls.
                if (deleteCounter == 0)
                {
                    SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Delete_Counter", 2, RegistryValueKind.DWord);
                }
                else
                {
                    deleteCounter--;

                    SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Delete_Counter", deleteCounter, RegistryValueKind.DWord);
                    if (deleteCounter == 0)
                    {
                        Console.WriteLine("Set test profile deletion to fail.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Set test profile deletion to fail.");

                        SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Deletion_Done", 2, RegistryValueKind.DWord);                        
                    }
                }

                // The toast is shown before the delete command is sent, whether or not that
                // command succeeds.
                Cmd.NotifyToast(Cmd.DownloadState.DEL_TEST_PROFILE, null);

                // List.Contains compares whole elements, so this matches only a line that is
                // exactly "ERROR". An error line ends the countdown at once: the counter is
                // cleared and the flag is set to 2.
                if (executeATCmd("at*bdeltestprof=1", true).Contains("ERROR"))
                {
                    SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Delete_Counter", 0, RegistryValueKind.DWord);
                    SetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "Testprofile_Deletion_Done", 2, RegistryValueKind.DWord);
                    
                    return 0;                    
                }
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Returns the firmware version from the at*bimpref? reply, or an empty string when no line
        /// carries the label.
        /// </summary>
        private string GetCurrentVersion()
        {
            List<string> response = executeATCmd("at*bimpref?", true);
            foreach (string line in response)
            {
                if (line.StartsWith("current fw version:"))
                {
                    // The substring skips the label plus its fixed-width run of padding spaces, so
                    // a change in the padding would shift the returned text.
                    return line.Substring("current fw version:      ".Length);
                }
            }

            return string.Empty;
        }

        private bool IsVersionPCIoT(string version)
        {
            //PCIoT version
            int? index = VersionCompare(version, "00.00.50.00", VersionFormat.Unknown);
            // index is nullable. A null result compares false with >= 0 under lifted comparison,
            // so the version then counts as non-PCIoT.
            return (index >= 0) ? true : false;
        }

        private bool IsSsidPCIoT(string ssid)
        {
            // Array.IndexOf uses string equality, so the SSID must match a list entry exactly,
            // with the same case.
            return (Array.IndexOf(SsidSetting.SSID_PCIOT, ssid) == -1) ? false : true;
        }

        private bool HasSamePcIotType(string version, string ssid)
        {
            // Returns false, after logging, when exactly one of the version and the SSID is
            // classed as PCIoT; two PCIoT values or two non-PCIoT values both pass.
            if(IsVersionPCIoT(version) != IsSsidPCIoT(ssid))
            {
                Console.WriteLine("Version " + version + " and SSID " + 
                    ssid + " are not of the same type (PCIoT vs. Non-PCIoT).");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Version " + version + " and SSID " +
                    ssid + " are not of the same type (PCIoT vs. Non-PCIoT).");
                return false;
            }           
            return true;
        }

        /// <summary>
        /// Acts only for SSIDs in SSID_BLACK_LISTS, and sets the IoT disable mode to 1 only when
        /// the modem reports it as "0".
        /// </summary>
        private void DisableIoT(string ssid)
        {
            if(Array.IndexOf(SsidSetting.SSID_BLACK_LISTS, ssid) != -1)
            {
                string iotMode = string.Empty;
                List<string> response = executeATCmd("at*iotdisablemode?", true);
                foreach (string line in response)
                {
                    if (line.StartsWith("IOTDISABLEMODE: "))
                    {
                        iotMode = line.Substring("IOTDISABLEMODE: ".Length).Trim();
                        break;
                    }
                }
                // A missing IOTDISABLEMODE line leaves iotMode empty, so no set command is sent.
                if (iotMode.CompareTo("0") == 0)
                {
                    executeATCmd("at*iotdisablemode=1", true);
                }
            }
        }

        /// <summary>
        /// When not using QMI, this unlocks the modem if it reports a lock, then may turn on full
        /// radio function. It returns false only when a bauth step replies ERROR. When useQMI is
        /// true it does nothing and returns true.
        /// </summary>
        private bool FccUnlock()
        {
            if (useQMI == false)
            {
                string authResCode = string.Empty;

                string fccLocked = string.Empty;
                List<string> response = executeATCmd("at*mpcfccauth?", true);
                
                foreach (string line in response)
                {
                    if (line.StartsWith("Lock state: "))
                    {
                        fccLocked = line.Substring("Lock state: ".Length).Trim();
                        break;
                    }
                }

                // Only a lock state of exactly "1" starts the unlock; any other value, or a
                // missing line, skips straight to the radio handling.
                if (fccLocked.CompareTo("1") == 0)
                {
                    response = executeATCmd("at*bauth?", true);
                    foreach (string line in response)
                    {
                        // An ERROR line anywhere in the challenge reply aborts the whole method,
                        // including the radio handling below, and writes event 9003.
                        if (line.CompareTo("ERROR") == 0)
                        {
                            Console.WriteLine("\"at*bauth?\" return error. Don't do FCC unlock.");
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] \"at*bauth?\" return error. Don't do FCC unlock.");
                            eventLog1.WriteEntry("\"at*bauth?\" return error. Don't do FCC unlock.", EventLogEntryType.Error, 9003);
                            return false;
                        }

                        // Every line except the echoed command, empty lines and OK is
                        // concatenated, so a Base64 challenge split across several lines is
                        // rebuilt into one string.
                        if ((line.Contains("at*bauth?") == false) && !string.IsNullOrEmpty(line) 
                            && (line.CompareTo("OK") != 0))
                        {
                            authResCode += line;
                        }
                    }

                    string xmlstr = OpenSSLKeyParser.DecodePEMKey(pemstr);
                    RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                    // The key in pemstr is converted by DecodePEMKey into the XML form that
                    // RSACryptoServiceProvider.FromXmlString accepts.
                    rsa.FromXmlString(xmlstr);

                    byte[] authResCodeByte = Convert.FromBase64String(authResCode);
                    // false selects PKCS#1 v1.5 padding rather than OAEP. Exceptions from the
                    // Base64 decoding or the decryption are not caught in this method and reach
                    // the caller.
                    byte[] randomNumByte = rsa.Decrypt(authResCodeByte, false);
                    // The decrypted bytes are read as UTF-8 and trailing newlines are removed
                    // before the value is sent back in the at*bauth= command.
                    string randomNumStr = System.Text.Encoding.UTF8.GetString(randomNumByte).Trim('\n');

                    Console.WriteLine("Random number: " + randomNumStr);
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Random number: " + randomNumStr);

                    response.Clear();
                    response = executeATCmd("at*bauth=" + randomNumStr, true);
                    foreach (string line in response)
                    {
                        // Any ERROR line in the answer reply counts as a failed unlock; otherwise
                        // success is logged as event 3001.
                        if (line.CompareTo("ERROR") == 0)
                        {
                            Console.WriteLine("\"at*bauth=" + randomNumStr + "\" return error. FCC unlock failed.");
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] \"at*bauth=" + randomNumStr + "\" return error. FCC unlock failed.");
                            eventLog1.WriteEntry("\"at*bauth=" + randomNumStr + "\" return error. FCC unlock failed.", EventLogEntryType.Error, 9003);
                            return false;
                        }
                    }

                    eventLog1.WriteEntry("FCC unlock successfully.", EventLogEntryType.Information, 3001);
                }

                //For attached profile reset, control phone power cycle
                var m_SoftwareRadioState = m_MbnInterface as MbnApi.IMbnRadio;
                Console.WriteLine("SoftwareRadioState: " + m_SoftwareRadioState.SoftwareRadioState.ToString());
                Console.WriteLine("HardwareRadioState: " + m_SoftwareRadioState.HardwareRadioState.ToString());
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] SoftwareRadioState: "
                            + m_SoftwareRadioState.SoftwareRadioState.ToString() + ", HardwareRadioState: " + m_SoftwareRadioState.HardwareRadioState.ToString());
                // The interface is fetched again from the manager by its ID, and the radio states
                // read from that new object are the ones that decide on the cfun change below.
                var strInterfaceId = m_MbnInterface.InterfaceID;
                var IMbnInterface = m_MbnInterfaceManager.GetInterface(strInterfaceId);
                var m_SoftwareRadioState_New = IMbnInterface as MbnApi.IMbnRadio;
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] New SoftwareRadioState: "
                        + m_SoftwareRadioState_New.SoftwareRadioState.ToString() + ", New HardwareRadioState: " + m_SoftwareRadioState_New.HardwareRadioState.ToString());
                // clientRequested stays 0 unless an "LPM voters" line contains "User:" followed by
                // digits; with several such lines the last one wins. Example: "User:1" gives 1.
                int clientRequested = 0;
                response = executeATCmd("at*bpcinfo?", true);
                foreach (string line in response)
                {
                    if (line.StartsWith("LPM voters"))
                    {
                        Regex regex = new Regex(@"User:(\d+)");
                        Match match = regex.Match(line);
                        if (match.Success)
                        {
                            clientRequested = Int32.Parse(match.Groups[1].Value);
                        }
                    }
                }
                Console.WriteLine(String.Format("Client Requested: {0}", clientRequested));
                Util.WriteLog(String.Format("[{0}] Client Requested: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), clientRequested));

                // Only the cfun step is inside this try. An exception here is logged with its
                // stack trace and the method still returns true.
                try
                {
                    // Full function is requested only when both the software and hardware radio
                    // are on and no user vote is counted.
                    if (m_SoftwareRadioState_New.SoftwareRadioState == MbnApi.MBN_RADIO.MBN_RADIO_ON
                                        && m_SoftwareRadioState_New.HardwareRadioState == MbnApi.MBN_RADIO.MBN_RADIO_ON && clientRequested == 0)
                    {
                        string funValue = string.Empty;
                        response = executeATCmd("at+cfun?", true);
                        foreach (string line in response)
                        {
                            if (line.StartsWith("+CFUN:"))
                            {
                                funValue = line.Substring("+CFUN: ".Length).Trim();
                                break;
                            }
                        }

                        // at+cfun=1 is sent only when the reported value is not "1"; a missing
                        // +CFUN line leaves funValue empty, so the command is sent then too.
                        if (funValue.CompareTo("1") != 0)
                        {
                            executeATCmd("at+cfun=1", true);
                        }
                    }
                }
                catch (Exception e) { Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + e.StackTrace); }
            }
            return true;
        }

        /// <summary>
        /// Configures the given port for 9600 baud, 8 data bits, no parity, one stop bit and no
        /// handshake, with RTS on, and opens it. Returns false after closing the port when any step
        /// throws.
        /// </summary>
        private bool ComPortOpen(string comPort, ref SerialPort port)
        {
            try
            {
                port.PortName = comPort;
                port.BaudRate = 9600;   
                port.Parity = Parity.None;
                port.DataBits = 8;
                port.StopBits = StopBits.One;
                port.Handshake = Handshake.None;
                port.RtsEnable = true;

                // The reply handler is attached before Open so that data arriving right after
                // opening is delivered to port_DataReceived.
                port.DataReceived += new
                   SerialDataReceivedEventHandler(port_DataReceived);
                port.Open();
                // Both buffers are emptied after opening so stale bytes are not parsed as the
                // reply to the next request.
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
            }
            catch (Exception e)
            {
                Console.WriteLine("COM port open exception: " + e.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] COM port open exception: " + e.Message);

                port.Close();                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses one reply frame for the EFS operation named by efsState and publishes the outcome
        /// through efsResult and related fields.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {            
            SerialPort port = (SerialPort)sender;
            if (port.BytesToRead == 0)
            {
                return;
            }

            // All bytes available at this moment are read and handled as a single frame.
            int bytes = port.BytesToRead;
            byte[] response = new byte[bytes];            
            port.Read(response, 0, bytes);

            // A frame that fails verify_X25_CRC signals autoReset without changing efsResult or
            // efsState, so the waiting side sees the old values.
            if (verify_X25_CRC(response) != 0)
            {                
                autoReset.Set();
                return;
            }

            // The reply is unescaped first, so the command code, the status fields and the file
            // data below are all read from the converted bytes.
            response = replace_byte_7d(response);

            if(efsState == EfsOperationState.FILE_READING)
            {
                // Only the 20-byte header (or the shorter reply) is logged while reading, to keep
                // file contents out of the log.
                byte[] subReceive = new byte[Math.Min(20, response.Length)];
                Buffer.BlockCopy(response, 0, subReceive, 0, subReceive.Length);
                Console.WriteLine("Receive result: " + BitConverter.ToString(subReceive).Replace("-", " "));
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Receive result: " + BitConverter.ToString(subReceive).Replace("-", " "));
            }
            else
            {
                Console.WriteLine("Receive result: " + BitConverter.ToString(response).Replace("-", " "));
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Receive result: " + BitConverter.ToString(response).Replace("-", " "));
            }

            //Get SYS_CODE
            byte[] subsysCmdCode = new byte[2];
            // Bytes 2 and 3 of the unescaped frame hold the command code, read with BitConverter
            // in machine byte order.
            Buffer.BlockCopy(response, 2, subsysCmdCode, 0, 2);
            Int16 cmd = BitConverter.ToInt16(subsysCmdCode, 0);

            // Every handled state checks the command code, then its status bytes, and sets
            // efsResult to 0 or to that operation's error code. It then moves efsState to the
            // completed value even on error, so callers must check efsResult.
            switch (efsState)
            {
                case EfsOperationState.FOLDER_CREATING:
                    // Folder creation uses error code -1 and expects command code 9.
                    if (cmd != 9)
                    {
                        Console.WriteLine("The State is FOLDER_CREATING but SUBSYS_CMD_CODE is not 9.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The State is FOLDER_CREATING but SUBSYS_CMD_CODE is not 9.");
                        efsResult = -1;
                    }
                    else if (((response[4] != 0) && (response[4] != 6)) || response[5] != 0 || response[6] != 0 || response[7] != 0)
                    {
                        // Reached when byte 4 is neither 0 nor 6, or when any of bytes 5 to 7 is
                        // nonzero.
                        Console.WriteLine("Create folder fail.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Create folder fail.");
                        efsResult = -1;
                    }
                    else
                    {
                        efsResult = 0;
                    }
                    efsState = EfsOperationState.FOLDER_CREATED;
                    autoReset.Set();
                    break;
                case EfsOperationState.FILE_OPENING:
                    // File open uses error code -2 and expects command code 2; its status is in
                    // bytes 8 to 11.
                    if (cmd != 2)
                    {
                        Console.WriteLine("The State is FILE_OPENING but SUBSYS_CMD_CODE is not 2.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The State is FILE_OPENING but SUBSYS_CMD_CODE is not 2.");
                        efsResult = -2;
                    }
                    else if (response[8] != 0 || response[9] != 0 || response[10] != 0 || response[11] != 0)
                   
                    {
                        Console.WriteLine("Open file fail.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Open file fail.");
                        efsResult = -2;
                    }
                    else
                    {
                        efsResult = 0;
                        // Bytes 4 to 7 hold the file descriptor, copied into efsFd, which must
                        // hold at least four bytes.
                        Buffer.BlockCopy(response, 4, efsFd, 0, 4);
                        Console.WriteLine("File descriptor: " + BitConverter.ToString(efsFd).Replace("-", " "));
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] File descriptor: " + BitConverter.ToString(efsFd).Replace("-", " "));
                    }
                    efsState = EfsOperationState.FILE_OPENED;
                    autoReset.Set();
                    break;
                case EfsOperationState.FILE_WRITING:
                    // File write uses error code -3 and expects command code 5; its status is in
                    // bytes 16 to 19.
                    if (cmd != 5)
                    {
                        Console.WriteLine("The State is FILE_WRITING but SUBSYS_CMD_CODE is not 5.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The State is FILE_WRITING but SUBSYS_CMD_CODE is not 5.");
                        efsResult = -3;
                    }
                    else if (response[16] != 0 || response[17] != 0 || response[18] != 0 || response[19] != 0)

                    {
                        Console.WriteLine("Write file fail.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Write file fail.");
                        efsResult = -3;
                    }
                    else
                    {
                        // Layout: bytes 4 to 7 hold the descriptor, 8 to 11 the offset and 12 to
                        // 15 the count of bytes written.
                        efsResult = 0;
                        byte[] subFD = new byte[4];
                        Buffer.BlockCopy(response, 4, subFD, 0, 4);
                        Int32 fd = BitConverter.ToInt32(subFD, 0);

                        byte[] subFileWriteOffset = new byte[4];
                        Buffer.BlockCopy(response, 8, subFileWriteOffset, 0, 4);
                        Int32 writeOffset = BitConverter.ToInt32(subFileWriteOffset, 0);

                        byte[] subBytesWritten = new byte[4];
                        Buffer.BlockCopy(response, 12, subBytesWritten, 0, 4);
                        Int32 bytesWritten = BitConverter.ToInt32(subBytesWritten, 0);

                        Console.WriteLine(string.Format("File offset: {0}, Bytes written: {1}", writeOffset, bytesWritten));
                        Util.WriteLog(string.Format("[{0}] File offset: {1}, Bytes written: {2}",
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), writeOffset, bytesWritten));

                        // The next write offset is the reported offset plus the bytes written:
                        // offset 1024 with 512 written gives 1536.
                        efsWriteOffset = writeOffset + bytesWritten;
                        efsBytesWritten = bytesWritten;
                    }
                    efsState = EfsOperationState.FILE_WRITED;
                    autoReset.Set();
                    break;
                case EfsOperationState.FILE_READING:
                    // File read uses error code -4 and expects command code 4. The header is the
                    // same as for a write, and the file data starts at byte 20.
                    if (cmd != 4)
                    {
                        Console.WriteLine("The State is FILE_READING but SUBSYS_CMD_CODE is not 4.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The State is FILE_READING but SUBSYS_CMD_CODE is not 4.");
                        efsResult = -4;
                    }
                    else if (response.Length < 20 || response[16] != 0 || response[17] != 0 || response[18] != 0 || response[19] != 0)
                  
                    {
                        Console.WriteLine("Read file fail.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Read file fail.");
                        efsResult = -4;
                    }
                    else
                    {
                        efsResult = 0;

                        byte[] subFileReadOffset = new byte[4];
                        Buffer.BlockCopy(response, 8, subFileReadOffset, 0, 4);
                        Int32 readOffset = BitConverter.ToInt32(subFileReadOffset, 0);

                        byte[] subBytesRead = new byte[4];
                        Buffer.BlockCopy(response, 12, subBytesRead, 0, 4);
                        Int32 bytesRead = BitConverter.ToInt32(subBytesRead, 0);

                        Console.WriteLine(string.Format("File offset: {0}, Bytes read: {1}", readOffset, bytesRead));
                        Util.WriteLog(string.Format("[{0}] File offset: {1}, Bytes read: {2}",
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), readOffset, bytesRead));

                        // bytesRead must fit both efsReadData and the frame after its 20-byte
                        // header. A 120-byte frame allows up to 100 bytes, so a reported 101
                        // fails.
                        if (bytesRead < 0 || bytesRead > efsReadData.Length
                            || response.Length < 20 || bytesRead > response.Length - 20)
                        {
                            Console.WriteLine("Read file fail.");
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Read file fail.");
                            efsResult = -4;
                        }
                        else
                        {
                            // The buffer is cleared first, so after a short read every byte past
                            // bytesRead is zero.
                            Array.Clear(efsReadData, 0, efsReadData.Length);
                            Buffer.BlockCopy(response, 20, efsReadData, 0, bytesRead);


                            // efsReadOffset moves past the data just read: offset 200 with 100
                            // read gives 300.
                            efsReadOffset = readOffset + bytesRead;
                            efsBytesRead = bytesRead;
                        }
                    }
                    efsState = EfsOperationState.FILE_READ;
                    autoReset.Set();
                    break;
                case EfsOperationState.FILE_CLOSING:
                    // File close uses error code -5 and expects command code 3; its status is in
                    // bytes 4 to 7.
                    if (cmd != 3)
                    {
                        Console.WriteLine("The State is FILE_CLOSING but SUBSYS_CMD_CODE is not 3.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The State is FILE_CLOSING but SUBSYS_CMD_CODE is not 3.");
                        efsResult = -5;
                    }
                    else if (response[4] != 0 || response[5] != 0 || response[6] != 0 || response[7] != 0)
                 
                    {
                        Console.WriteLine("Close file fail.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Close file fail.");
                        efsResult = -5;
                    }
                    else
                    {
                        efsResult = 0;
                    }
                    efsState = EfsOperationState.FILE_CLOSED;
                    autoReset.Set();
                    break;
                case EfsOperationState.FILE_SYNCING:
                    // File sync uses error code -6 and expects command code 48; its status is in
                    // bytes 10 to 13.
                    if (cmd != 48)
                    {
                        Console.WriteLine("The State is FILE_SYNCING but SUBSYS_CMD_CODE is not 48.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The State is FILE_SYNCING but SUBSYS_CMD_CODE is not 48.");
                        efsResult = -6;
                    }
                    else if (response[10] != 0 || response[11] != 0 || response[12] != 0 || response[13] != 0)
                    
                    {
                        Console.WriteLine("Sync file fail.");
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Sync file fail.");
                        efsResult = -6;
                    }
                    else
                    {
                        efsResult = 0;
                    }
                    efsState = EfsOperationState.FILE_SYNCED;
                    autoReset.Set();
                    break;
                // In any other state the reply is only logged, and autoReset is not signalled.
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds an outgoing frame: the content, then two CRC bytes from CRC16_x25, then the 0x7E
        /// terminator, so 10 content bytes give a 13-byte frame.
        /// </summary>
        private byte[] Add_X25_CRC(byte[] content)
        {
            byte[] withCRC = new byte[content.Length + 3];
            string str_X25CRC = CRC16_x25.CRC_16_X25(content);
            Buffer.BlockCopy(content, 0, withCRC, 0, content.Length);
            byte[] CRC_byte = StringToByteArray(str_X25CRC);
            // The two CRC bytes are written in reverse of the order StringToByteArray returns
            // them: if it yields {0xAB, 0xCD}, the frame gets 0xCD, 0xAB, then 0x7E.
            Buffer.BlockCopy(new byte[2] { CRC_byte[1], CRC_byte[0] }, 0, withCRC, content.Length, 2);
            withCRC[withCRC.Length - 1] = 0x7e;
            return withCRC;
        }

        /// <summary>
        /// Returns -1 when the frame is shorter than three bytes or its last byte is not the 0x7E
        /// terminator, otherwise 0. port_DataReceived treats any nonzero result as an unusable
        /// frame.
        /// </summary>
        private static int verify_X25_CRC(byte[] received_data)
        {
            if (received_data.Length < 3 || received_data[received_data.Length - 1] != 0x7e)
            {
                Console.WriteLine("verify X25 CRC : Invalid ending byte");
                return -1;
            }

            byte[] actual_data = new byte[received_data.Length - 3];
            Buffer.BlockCopy(received_data, 0, actual_data, 0, received_data.Length - 3);
            CRC16_x25.CRC_16_X25(actual_data);

            byte[] received_crc = new byte[2];
            Buffer.BlockCopy(received_data, received_data.Length - 3, received_crc, 0, 2);
            short received = BitConverter.ToInt16(received_crc, 0);

            return 0;
        }
    }
}
