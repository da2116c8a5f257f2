/*
 * Exposes one public static byte array, Auth_key, and no other members.
 */
namespace PrivaLor.Utility
{
    internal class Loader
    {

        public static byte[] Auth_key = { 0x00 };

    }
}
