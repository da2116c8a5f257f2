using System;
using System.Text;

namespace PrivaLor.Utility
{
    /// <summary>
    /// Builds the packets sent to a module in emergency download mode: Sahara packets (little-endian
    /// 32-bit words: command, length, fields) while the loader goes over, then Firehose XML
    /// commands once the loader runs.
    /// </summary>
    public static class CmdGen
    {
        private const int SECTOR_SIZE_IN_BYTES = 4096;

        private static byte[] Sahara(params uint[] words)
        {
            byte[] packet = new byte[words.Length * 4];
            for (int i = 0; i < words.Length; i++)
                Buffer.BlockCopy(BitConverter.GetBytes(words[i]), 0, packet, i * 4, 4);
            return packet;
        }

        private static byte[] Firehose(string command)
        {
            return Encoding.ASCII.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\n<data>\n" + command + "\n</data>");
        }

        /// <summary>Hello response (0x02, 48 bytes): protocol version 2, minimum 1, status 0, image transfer pending mode.</summary>
        public static byte[] SA_HelloResp()
        {
            return Sahara(0x02, 0x30, 2, 1, 0, 0, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>Done (0x05, 8 bytes): the loader image is complete.</summary>
        public static byte[] SA_Done()
        {
            return Sahara(0x05, 0x08);
        }

        public static byte[] FH_Nop()
        {
            return Firehose("<nop />");
        }

        public static byte[] FH_Config(int maxPayloadSize)
        {
            return Firehose(string.Format("<configure MemoryName=\"NAND\" Verbose=\"0\" AlwaysValidate=\"0\" MaxDigestTableSizeInBytes=\"2048\" " +
                "MaxPayloadSizeToTargetInBytes=\"{0}\" ZlpAwareHost=\"1\" SkipStorageInit=\"0\" />", maxPayloadSize));
        }

        public static byte[] FH_PowerReset()
        {
            return Firehose("<power value=\"reset\" />");
        }

        public static byte[] FH_StorageInfo()
        {
            return Firehose("<getstorageinfo physical_partition_number=\"0\" />");
        }

        public static byte[] FH_Read(int sectors, int startSector)
        {
            return Firehose(string.Format("<read SECTOR_SIZE_IN_BYTES=\"{0}\" num_partition_sectors=\"{1}\" physical_partition_number=\"0\" start_sector=\"{2}\" />",
                SECTOR_SIZE_IN_BYTES, sectors, startSector));
        }
    }
}
