/*
 * Keeps misc.mbn in _data and reads fields from it at fixed byte offsets: a boot flag at 0, the
 * active slot at 8, three 40-byte firmware slot records from 112 and 40-byte PRI records from 272.
 * load_from_local must run before any reader, since every reader indexes _data directly.
 * set_active_slot patches the file on disk and leaves _data as it was. Integers go through
 * BitConverter, so their byte order is the machine's.
 */
using System;
using System.Text;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.CodeDom;
using System.IO.Ports;

namespace PrivaLor.Utility
{
    class MiscDataManager
    {
        private static byte[] _data;
        private static int pos;

        /// <summary>
        /// Copies buffer into _data from index 0 and adds its length to pos, so _data must already
        /// be at least buffer.Length long. Null or empty buffers change nothing.
        /// </summary>
        public static void saveData(byte[] buffer)
        {
            if (buffer != null && buffer.Length != 0)
            {
                Array.Copy(buffer, 0, _data, 0, buffer.Length);
                pos += buffer.Length;
            }
        }

        /// <summary>
        /// Bytes 0 to 3 of _data as an Int32. After clear_boot_flag this returns -1, since
        /// 0xFFFFFFFF is -1.
        /// </summary>
        public static int read_boot_flag()
        {
            byte[] flag = new byte[4];
            Array.Copy(_data, 0, flag, 0, 4);

            return BitConverter.ToInt32(flag, 0);
        }

        /// <summary>
        /// Bytes 8 to 11, the same field set_active_slot overwrites in the file.
        /// </summary>
        public static int read_active_slot()
        {
            byte[] slot = new byte[4];
            Array.Copy(_data, 8, slot, 0, 4);

            return BitConverter.ToInt32(slot, 0);
        }

        public static void clear_boot_flag()
        {
            byte[] clear = { 0xFF, 0xFF, 0xFF, 0xFF };
            Array.Copy(clear, 0, _data, 0, 4);
        }

        public static int load_from_local()
        {
            // Read from BaseDirectory, where save_to_local writes it.
            _data = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "misc.mbn"));
            return _data.Length;
        }

        /// <summary>
        /// File.Delete does nothing when the file is absent, so the first save needs no existence
        /// check.
        /// </summary>
        public static void save_to_local(byte[] raw_data)
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "misc.mbn"));
            Cmd.AppendAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "misc.mbn"), raw_data);
        }

        /// <summary>
        /// Edits the file rather than _data. For slot 2, its four BitConverter bytes overwrite
        /// bytes 8 to 11, then the whole file is saved back.
        /// </summary>
        public static void set_active_slot(int slot_num)
        {
            byte[] raw_data = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "misc.mbn"));
            Array.Copy(BitConverter.GetBytes(slot_num), 0, raw_data, 8, 4); //new slot info
            save_to_local(raw_data);
        }

        /// <summary>
        /// Returns the first empty slot, -1 when a slot holds sop_fw_ver, or otherwise the slot
        /// with the smallest LRU count. A slot is empty when its first version byte is zero, and
        /// slots are checked in order, so an empty slot 0 wins even if slot 2 holds the same
        /// version.
        /// </summary>
        public static int choose_slot_to_program(string sop_fw_ver)
        {
            char[] fw_version = new char[32];
            string slot_fw_version = "";
            int[] slot_loc = { 112, 152, 192 };

            for (int i = 0; i <= 2; i++)
            {
                Array.Copy(_data, slot_loc[i], fw_version, 0, 32); // ver
                if (fw_version[0] == '\0')
                {
                    Console.WriteLine("Empty Slot");
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Empty Slot");
                    return i;
                }
                // Trailing zero padding is trimmed so a 32-byte field holding a shorter version
                // can equal sop_fw_ver.
                slot_fw_version = new string(fw_version).TrimEnd('\0');
                if (sop_fw_ver == slot_fw_version)
                {
                    Console.WriteLine("Same firmware version found : {0}", slot_fw_version);
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Same firmware version found : " + slot_fw_version);
                    return -1;
                }
            }

            int lru_slot = 0;
            byte[] LRU_count = new byte[4];
            // Starting at int.MaxValue makes slot 0 the first candidate. Strict less-than keeps
            // the lower slot on ties, so counts {4, 2, 2} give slot 1.
            int least_count = int.MaxValue;
            for (int i = 0; i <= 2; i++)
            {
                // The LRU count sits 36 bytes into each record, after the 32-byte version, so slot
                // 1's is at 152 + 36 = 188.
                Array.Copy(_data, slot_loc[i] + 36, LRU_count, 0, 4); //LRU
                int lru_int = BitConverter.ToInt32(LRU_count, 0);
                if (lru_int < least_count)
                {
                    least_count = lru_int;
                    lru_slot = i;
                }
            }
            return lru_slot;

        }

        public static void dump_fw_slot_info(int slot_num)
        {
            char[] fw_version = new char[32];
            byte[] LRU_count = new byte[4];
            string slot_fw_version = "";
            int[] slot_loc = { 112, 152, 192 };

            Array.Copy(_data, slot_loc[slot_num], fw_version, 0, 32); // ver
            Array.Copy(_data, slot_loc[slot_num] + 36, LRU_count, 0, 4); //LRU

            // Not trimmed, so zero padding stays in the printed version.
            slot_fw_version = new string(fw_version);
            int lru_int = BitConverter.ToInt32(LRU_count, 0);

            Console.WriteLine("\nSLOT\t{0}\nVersion\t{1}\nLRU\t{2}", slot_num, slot_fw_version, lru_int);
            Util.WriteLog(string.Format("[{0}] SLOT\t{1}\nVersion\t{2}\nLRU\t{3}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), slot_num, slot_fw_version, lru_int));
        }

        /// <summary>
        /// Records are numbered from 1: slot 1 starts at 272 and slot 2 at 312. Each record holds
        /// three 12-byte fields at +0, +12 and +24, each byte becoming one char.
        /// </summary>
        public static void dump_pri_slot_info(int slot_num)
        {
            int pri_loc = 272;

            char[] unique_id = new char[12];
            char[] pri_ver = new char[12];
            char[] carrier_name = new char[12];


            Array.Copy(_data, pri_loc + (slot_num - 1) * 40, unique_id, 0, 12);
            Array.Copy(_data, pri_loc + (slot_num - 1) * 40 + 12, pri_ver, 0, 12);
            Array.Copy(_data, pri_loc + (slot_num - 1) * 40 + 24, carrier_name, 0, 12);

            string unique_id_str = new string(unique_id);
            string pri_ver_str = new string(pri_ver);
            string carrier_name_str = new string(carrier_name);

            Console.WriteLine("UNIQUE ID : {0}", unique_id_str);
            Console.WriteLine("PRI VERSION : {0}", pri_ver_str);
            Console.WriteLine("CARRIER NAME : {0}", carrier_name_str);

            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] UNIQUE ID : " + unique_id_str);
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] PRI VERSION : " + pri_ver_str);
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] CARRIER NAME : " + carrier_name_str);
        }

    }
}
