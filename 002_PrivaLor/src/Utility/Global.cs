/*
 * Holds the process-wide state shared by the sender methods and the receive handlers. It covers
 * the serial port and its name, the protocol state, the signal between reply handling and the
 * sending thread, and loader chunk bounds. It also holds the flags, image counts and the three
 * firmware slot records.
 */
using System.Threading;
using System.Management;
using System.ServiceProcess;
using System.Configuration.Install;
using Microsoft.Win32;
using System.IO.Ports;
using System.Windows;

namespace PrivaLor.Utility
{
    public static class Global 
    {
        public static string portName = "";
        public static SerialPort mySerialPort;
        public static State currentState = State.IDLE;
        /// <summary>
        /// Starts unsignaled, so the first WaitOne blocks until a Set. Each Set releases one waiter
        /// and resets.
        /// </summary>
        public static AutoResetEvent waitHandle = new AutoResetEvent(false);
        public static int loaderOffset = 0;
        public static int loaderLength = 0;
        public static bool loaderTransferStart = false;
        public static bool firehoseRawModeStart = false;
        public static int bytesToGoInRawMode = 0;
        public static bool return_FH_NAK = false;
        public static int fw_count = 0;
        public static int oem_count = 0;
        public static int carrier_count = 0;
        public static string sop_fw_ver = "";
        public static string modelName = "";
        public static fw_slot_info[] misc_slot_info = new fw_slot_info[3] {
            new fw_slot_info{build_id = "", LRU = 0},
            new fw_slot_info{build_id = "", LRU = 0},
            new fw_slot_info{build_id = "", LRU = 0},
        };
    }

    public class fw_slot_info
    {
        public string build_id { get; set; }
        public int LRU { get; set; }

    }
}
