/*
 * Declares P/Invoke signatures for three crypt32.dll certificate functions, using IntPtr for
 * native handles and pointer parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace PrivaLor.Utility
{
    public class Win32
    {
        /// <summary>
        /// Returns IntPtr.Zero on failure, and SetLastError lets Marshal.GetLastWin32Error read the
        /// reason. A non-zero result is released with CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public extern static IntPtr CertCreateSelfSignCertificate(
            IntPtr hProv, //HCRYPTPROV
            ref CERT_NAME_BLOB pSubjectIssuerBlob,
            uint dwFlags,
            ref CRYPT_KEY_PROV_INFO pKeyProvInfo,
            IntPtr pSignatureAlgorithm, // PCRYPT_ALGORITHM_IDENTIFIER
            IntPtr pStartTime, // PSYSTEMTIME
            IntPtr pEndTime, // PSYSTEMTIME
            IntPtr other );

        /// <summary>
        /// Called with pbEncoded null, it sets pcbEncoded to the size needed, so a buffer can be
        /// allocated for a second call.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public extern static bool CertStrToName(
            uint dwCertEncodingType,
            string pszX500,
            uint dwStrType,
            IntPtr pvReserved,
            [Out] [In] byte[] pbEncoded,
            ref uint pcbEncoded,
            IntPtr other );

        [DllImport("crypt32.dll", SetLastError = true)]
        public extern static bool CertFreeCertificateContext(
            IntPtr hCertStore); //HCERTSTORE
        
    }
}
