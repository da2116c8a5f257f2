/*
 * Drives a device through two serial-port stages. startSaharaProtocol answers a hello, streams
 * lib/load.dat in chunks and sends a done message. startFirehoseHandshake then pings, configures,
 * reads with FH_Read(64, 26176), picks a firmware slot and runs an external executable per image,
 * then writes misc.mbn back and resets. Both methods block on the shared Global.waitHandle after
 * each write, so code elsewhere must set it once per device reply. Everything passes through
 * Global: currentState before each command, loader offset and length, the NAK flag, image counts,
 * slot info and the port.
 */
using System;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.CodeDom;
using System.IO.Ports;

namespace PrivaLor.Utility
{
    class DataSender
    {
        public static void startSaharaProtocol()
        {
            // waitHandle is an AutoResetEvent, so each WaitOne consumes exactly one Set. A missing
            // or extra signal puts every later step out of step with the device.
            Global.waitHandle.WaitOne();      // wait until device send hello request
            Global.mySerialPort.Write(CmdGen.SA_HelloResp(), 0, CmdGen.SA_HelloResp().Length);

            Global.waitHandle.WaitOne();      // wait until device send read request
            // The loader is read only after the second signal, so a missing file throws here after
            // the hello response has already been sent.
            byte[] loader = File.ReadAllBytes(@Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, "lib", "load.dat"));
            Util.WriteLog(string.Format("[{0}] dataSender: Loader byte size {1}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), loader.Length));

            // loaderTransferStart, loaderOffset and loaderLength are reread on every pass, so
            // whatever signals waitHandle must set the next chunk before releasing the wait. The
            // loop ends only when that code clears the flag, and offset plus length must stay
            // within the loader's size or Write throws.
            while (Global.loaderTransferStart == true)
            {
                Console.Write(".");
                Global.mySerialPort.Write(loader, Global.loaderOffset, Global.loaderLength);
                Global.waitHandle.WaitOne();
            }

            Global.mySerialPort.Write(CmdGen.SA_Done(), 0, CmdGen.SA_Done().Length);
            Console.WriteLine("");
            // Waits for the device's reply to the done message before returning to the caller.
            Global.waitHandle.WaitOne();
        }

        public static void startFirehoseHandshake()
        {
            string handle = string.Empty;
            string argument = string.Empty;

            // currentState is set before each write, ahead of the reply that will release
            // waitHandle.
            Global.currentState = State.FIREHOSE_PING;
            Global.mySerialPort.Write(CmdGen.FH_Nop(), 0, CmdGen.FH_Nop().Length);
            Global.waitHandle.WaitOne();

            Global.currentState = State.FIREHOSE_CONFIG;
            Global.mySerialPort.Write(CmdGen.FH_Config(4096), 0, CmdGen.FH_Config(4096).Length);
            Global.waitHandle.WaitOne();

            // return_FH_NAK is read only after the config reply has released the wait. When it is
            // set, the device is reset and the method returns before storage info, the read or any
            // programming.
            if (Global.return_FH_NAK)
            {
                Global.currentState = State.FIREHOSE_RESET;
                Global.mySerialPort.Write(CmdGen.FH_PowerReset(), 0, CmdGen.FH_PowerReset().Length);
                Global.waitHandle.WaitOne();
                Console.WriteLine("Error 0x11: Download process terminated , Reboot ");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")+ "] Error 0x11: Download process terminated , Reboot");
                return;
            }

            Global.currentState = State.FIREHOSE_STGINFO;
            Global.mySerialPort.Write(CmdGen.FH_StorageInfo(), 0, CmdGen.FH_StorageInfo().Length);
            Global.waitHandle.WaitOne();
            
            // misc.mbn is removed before the read, and set_active_slot later opens it with
            // File.ReadAllBytes, which throws if nothing has recreated it by then.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "misc.mbn"));
            Global.currentState = State.FIREHOSE_READ_FH;

            // The port is closed while the DataReceived handler is swapped and reopened before the
            // read, so replies to FH_Read reach FH_Read_ReceivedHandler instead of
            // DataReceivedHandler.
            Global.mySerialPort.Close();
            Global.mySerialPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(DataReceiver.DataReceivedHandler);
            Global.mySerialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(DataReceiver.FH_Read_ReceivedHandler);
            Global.mySerialPort.Open();
            // 4096 * 64 = 262144: the 4096 passed to FH_Config times the 64 passed to FH_Read
            // below.
            DataReceiver.bytes_to_read = 4096 * 64;
            Console.WriteLine("DataReceiver.bytes_to_read = " + DataReceiver.bytes_to_read.ToString());

            Global.mySerialPort.Write(CmdGen.FH_Read(64, 26176), 0, CmdGen.FH_Read(64, 26176).Length);
            Global.waitHandle.WaitOne();
            
            // The port stays closed until the reset at the end, while the external executable runs
            // with portName as its first argument.
            Global.mySerialPort.Close();

            // -1 means no slot chosen yet, -2 means the firmware already sits in a slot, and 0 to
            // 2 names the slot to program.
            int prog_slot_num = -1;
            // Slots are checked in order, and the first match or empty slot stops the loop. With
            // build ids {"A", "", sop_fw_ver}, slot 1 is chosen because it is empty, before slot 2
            // is reached.
            for (int i = 0; i <= 2; i++)
            {
                Util.WriteLog(string.Format("[{0}] Check build id {1}, {2}, {3}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"),
                i,
                Global.sop_fw_ver,
                Global.misc_slot_info[i].build_id
                ));

                if (Global.sop_fw_ver == Global.misc_slot_info[i].build_id)
                {
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Firmware exist " + Global.sop_fw_ver);
                    // Only the active slot in misc.mbn changes here. -2 then skips the firmware
                    // writes but not the pri and oem writes.
                    MiscDataManager.set_active_slot(i);
                    prog_slot_num = -2;
                    break;
                }
                else if (Global.misc_slot_info[i].build_id == "")
                {
                    prog_slot_num = i;
                    Console.Write("Program to slot {0}", prog_slot_num);
                    Util.WriteLog(string.Format("[{0}] Program to slot {1}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), prog_slot_num));
                    break;
                }
            }

            if (prog_slot_num == -1) // if slot is full, find the Least recently used slot.
            {
                // Slot 0 is the fallback. LRU values {5, 3, 7} give slot 1 and {0, 5, 3} give
                // slot 0: slot 0's value, zero included, seeds lru_slot.
                int lru_slot_num = 0;
                int lru_slot = 0;
                for (int i = 0; i <= 2; i++)
                {
                    if (i == 0)
                    {
                        lru_slot = Global.misc_slot_info[i].LRU;
                    }
                    else
                    {
                        // Strict less-than keeps the lower slot on ties, so {4, 2, 2} gives slot
                        // 1.
                        if (Global.misc_slot_info[i].LRU < lru_slot)
                        {
                            lru_slot_num = i;
                            lru_slot = Global.misc_slot_info[i].LRU;
                        }
                    }
                }

                prog_slot_num = lru_slot_num;
                Console.WriteLine("Program to slot {0}", prog_slot_num);
                Util.WriteLog(string.Format("[{0}] Program to slot {1}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), prog_slot_num));

            }

            // After the search, prog_slot_num is -2 or a slot from 0 to 2, so this block runs in
            // each case.
            if (prog_slot_num != -1)
            {
                // Firmware locations for slots 0, 1 and 2 lie 24320 apart, more than fw_size. The
                // pri and oem locations are shared by every slot.
                int[] fw_prog_loc = { 30784, 55104, 79424 };
                int fw_size = 24064;
                int pri_prog_loc = 26432;
                int pri_size = 128;
                int oem_c_prog_loc = 30528;
                int oem_c_size = 128;


                if (prog_slot_num != -2)
                {
                    // Every fw_i.bin goes to the chosen slot's location with the same size. The
                    // executable gets the port, the quoted path, the location and the size as
                    // arguments.
                    for (int i = 0; i < Global.fw_count; ++i)
                    {
                        handle = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fw_" + i + ".bin");
                        // The path is quoted so a base directory containing spaces stays one
                        // argument.
                        argument = Global.portName + " \"" + handle + "\" " + fw_prog_loc[prog_slot_num] + " " + fw_size;
                        Cmd.executeCmd(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CosFHDL_V3_4k.exe"), argument);
                    }
                }

                for (int i = 0; i < Global.carrier_count; ++i)
                {
                    handle = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pri_" + i + ".bin");
                    argument = Global.portName + " \"" + handle + "\" " + pri_prog_loc + " " + pri_size;
                    Cmd.executeCmd(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CosFHDL_V3_4k.exe"), argument);
                }

                for (int i = 0; i < Global.oem_count; ++i)
                {
                    handle = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "oem_" + i + ".bin");
                    argument = Global.portName + " \"" + handle + "\" " + oem_c_prog_loc + " " + oem_c_size;
                    Cmd.executeCmd(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CosFHDL_V3_4k.exe"), argument);
                }
            }
            
            // misc.mbn, edited by set_active_slot in the match case, goes back with 26176 and 64,
            // the same pair the FH_Read above used.
            handle = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "misc.mbn");
            argument = Global.portName + " \"" + handle + "\" " + 26176 + " " + 64;
            Cmd.executeCmd(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CosFHDL_V3_4k.exe"), argument);
            
            Global.currentState = State.FIREHOSE_RESET;
            // Handlers are swapped back before reopening, so the reset reply goes to
            // DataReceivedHandler as in the earlier handshake steps.
            Global.mySerialPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(DataReceiver.FH_Read_ReceivedHandler);
            Global.mySerialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(DataReceiver.DataReceivedHandler);
            Global.mySerialPort.Open();
            Global.mySerialPort.Write(CmdGen.FH_PowerReset(), 0, CmdGen.FH_PowerReset().Length);
            Global.waitHandle.WaitOne();
            
            return;
        }

    }
}
