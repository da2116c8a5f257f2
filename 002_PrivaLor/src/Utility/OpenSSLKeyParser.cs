using System;
using System.IO;
using System.Security.Cryptography;

namespace PrivaLor.Utility
{
    /// <summary>
    /// Turns an OpenSSL PEM RSA private key (PKCS#1, "BEGIN RSA PRIVATE KEY") into the XML form
    /// RSACryptoServiceProvider.FromXmlString takes. Anything else, a missing key included, gives
    /// null.
    /// </summary>
    public static class OpenSSLKeyParser
    {
        private const string PemHeader = "-----BEGIN RSA PRIVATE KEY-----";
        private const string PemFooter = "-----END RSA PRIVATE KEY-----";

        public static string DecodePEMKey(string pemstr)
        {
            string pem = (pemstr ?? string.Empty).Trim();
            if (!pem.StartsWith(PemHeader) || !pem.EndsWith(PemFooter))
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] DecodePEMKey: no PEM RSA private key.");
                return null;
            }

            try
            {
                byte[] der = Convert.FromBase64String(pem.Substring(PemHeader.Length, pem.Length - PemHeader.Length - PemFooter.Length));
                using (BinaryReader reader = new BinaryReader(new MemoryStream(der)))
                {
                    if (reader.ReadByte() != 0x30)
                        return null;
                    ReadLength(reader);
                    ReadInteger(reader); // version
                    RSAParameters p = new RSAParameters
                    {
                        Modulus = ReadInteger(reader),
                        Exponent = ReadInteger(reader),
                        D = ReadInteger(reader),
                        P = ReadInteger(reader),
                        Q = ReadInteger(reader),
                        DP = ReadInteger(reader),
                        DQ = ReadInteger(reader),
                        InverseQ = ReadInteger(reader),
                    };
                    // D has the modulus length and the CRT parts half of it, as ImportParameters wants.
                    int half = (p.Modulus.Length + 1) / 2;
                    p.D = Pad(p.D, p.Modulus.Length);
                    p.P = Pad(p.P, half); p.Q = Pad(p.Q, half);
                    p.DP = Pad(p.DP, half); p.DQ = Pad(p.DQ, half); p.InverseQ = Pad(p.InverseQ, half);
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        rsa.ImportParameters(p);
                        return rsa.ToXmlString(true);
                    }
                }
            }
            catch (Exception e)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] DecodePEMKey: " + e.Message);
                return null;
            }
        }

        private static byte[] Pad(byte[] value, int length)
        {
            if (value.Length >= length)
                return value;
            byte[] padded = new byte[length];
            Buffer.BlockCopy(value, 0, padded, length - value.Length, value.Length);
            return padded;
        }

        private static int ReadLength(BinaryReader reader)
        {
            int length = reader.ReadByte();
            if ((length & 0x80) != 0)
            {
                int count = length & 0x7f;
                length = 0;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | reader.ReadByte();
            }
            return length;
        }

        // DER INTEGER without the sign byte the encoding puts before a high first byte.
        private static byte[] ReadInteger(BinaryReader reader)
        {
            if (reader.ReadByte() != 0x02)
                throw new InvalidDataException("INTEGER expected");
            int length = ReadLength(reader);
            byte[] value = reader.ReadBytes(length);
            int skip = 0;
            while (skip < value.Length - 1 && value[skip] == 0)
                skip++;
            byte[] result = new byte[value.Length - skip];
            Buffer.BlockCopy(value, skip, result, 0, result.Length);
            return result;
        }
    }
}
