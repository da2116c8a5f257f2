using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace PrivaLor.Utility
{
    /// <summary>
    /// Serial-port handlers of the emergency download: each reply is read and Global.waitHandle is
    /// set for the sender waiting on it. In SAHARA_STAGE the replies are Sahara packets (hello,
    /// read data, end of image transfer, done response); later they are Firehose XML responses.
    /// </summary>
    public static class DataReceiver
    {
        /// <summary>Raw bytes the Firehose read is to bring back (misc partition slot table).</summary>
        public static int bytes_to_read = 0;

        private static readonly List<byte> readBuffer = new List<byte>();

        /// <summary>The bytes waiting on the port, or null when there are none.</summary>
        private static byte[] ReadAvailable(SerialPort port)
        {
            int count = port.BytesToRead;
            if (count == 0)
                return null;
            byte[] data = new byte[count];
            port.Read(data, 0, count);
            return data;
        }

        public static void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data = ReadAvailable((SerialPort)sender);
            if (data == null)
                return;

            if (Global.currentState == State.SAHARA_STAGE)
            {
                if (data.Length < 8)
                    return;
                uint command = BitConverter.ToUInt32(data, 0);
                switch (command)
                {
                    case 0x01: // hello
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Sahara hello");
                        break;
                    case 0x03: // read data: image id, offset, length
                        Global.loaderOffset = (int)BitConverter.ToUInt32(data, 12);
                        Global.loaderLength = (int)BitConverter.ToUInt32(data, 16);
                        Global.loaderTransferStart = true;
                        break;
                    case 0x12: // read data 64-bit: image id, offset, length
                        Global.loaderOffset = (int)BitConverter.ToUInt64(data, 16);
                        Global.loaderLength = (int)BitConverter.ToUInt64(data, 24);
                        Global.loaderTransferStart = true;
                        break;
                    case 0x04: // end of image transfer: image id, status
                        Global.loaderTransferStart = false;
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Sahara end of image transfer, status " + BitConverter.ToUInt32(data, 12));
                        break;
                    case 0x06: // done response
                        Global.currentState = State.FIREHOSE_INIT;
                        break;
                }
                Global.waitHandle.Set();
                return;
            }

            // Firehose: log lines are written to the log; the response ends the wait, NAK noted.
            string text = Encoding.ASCII.GetString(data);
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Firehose: " + text.Replace("\n", " "));
            if (text.Contains("<response"))
            {
                Global.return_FH_NAK = text.Contains("value=\"NAK\"");
                Global.waitHandle.Set();
            }
        }

        /// <summary>
        /// Collects the reply to FH_Read: the raw data after the rawmode response, bytes_to_read
        /// bytes, is saved as misc.mbn and its three firmware slots (version at 112, 152, 192, LRU
        /// 36 bytes after each) are put in Global.misc_slot_info.
        /// </summary>
        public static void FH_Read_ReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data = ReadAvailable((SerialPort)sender);
            if (data == null)
                return;
            readBuffer.AddRange(data);

            string text = Encoding.ASCII.GetString(readBuffer.ToArray());
            int rawStart = text.IndexOf("rawmode=\"true\"");
            if (rawStart < 0)
                return;
            rawStart = text.IndexOf("</data>", rawStart);
            if (rawStart < 0)
                return;
            rawStart += "</data>".Length;
            while (rawStart < text.Length && (text[rawStart] == '\n' || text[rawStart] == '\r'))
                rawStart++;
            if (readBuffer.Count - rawStart < bytes_to_read)
                return;

            byte[] raw = readBuffer.GetRange(rawStart, bytes_to_read).ToArray();
            readBuffer.Clear();
            MiscDataManager.save_to_local(raw);
            int[] slot_loc = { 112, 152, 192 };
            for (int i = 0; i <= 2; i++)
            {
                Global.misc_slot_info[i].build_id = Encoding.ASCII.GetString(raw, slot_loc[i], 32).TrimEnd('\0', ' ');
                Global.misc_slot_info[i].LRU = BitConverter.ToInt32(raw, slot_loc[i] + 36);
            }
            Global.waitHandle.Set();
        }
    }
}
