using System;
using System.Management;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace PrivaLor.Utility
{
    /// <summary>
    /// Field order and types must match the native structure because it is marshalled by layout.
    /// </summary>
    public struct CRYPT_KEY_PROV_INFO
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszContainerName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszProvName;
        public uint dwProvType;
        public uint dwFlags;
        public uint cProvParam;
        public IntPtr rgProvParam;
        public uint dwKeySpec;
    }

    /// <summary>
    /// cbData is the byte count of the buffer at pbData.
    /// </summary>
    public struct CERT_NAME_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }
}
