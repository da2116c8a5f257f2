namespace PrivaLor.Utility
{
    /// <summary>
    /// CRC-16/X-25 (reflected polynomial 0x8408, start 0xFFFF, final XOR 0xFFFF) of a diag frame,
    /// returned as four hex digits, high byte first.
    /// </summary>
    public static class CRC16_x25
    {
        public static string CRC_16_X25(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
            return ((ushort)~crc).ToString("X4");
        }
    }
}
