using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// Writes an RSA public key as a PEM "PUBLIC KEY", the form OpenSSL and OpenSSH
    /// (ssh-keygen -i -m PKCS8) read.
    /// </summary>
    public static class PEM
    {
        // DER of AlgorithmIdentifier { rsaEncryption (1.2.840.113549.1.1.1), NULL }.
        private static readonly byte[] RsaAlgorithmIdentifier =
            { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

        /// <summary>
        /// The DER SubjectPublicKeyInfo of the key, Base64 in lines of 64 characters.
        /// </summary>
        public static string ExportPublicKeyToPEMFormat(RSACryptoServiceProvider csp)
        {
            RSAParameters parameters = csp.ExportParameters(false);
            // RSAPublicKey ::= SEQUENCE { modulus INTEGER, publicExponent INTEGER }
            byte[] rsaPublicKey = DerEncode(0x30, DerInteger(parameters.Modulus).Concat(DerInteger(parameters.Exponent)).ToArray());
            // SubjectPublicKeyInfo ::= SEQUENCE { algorithm, subjectPublicKey BIT STRING (no unused bits) }
            byte[] bitString = DerEncode(0x03, new byte[] { 0x00 }.Concat(rsaPublicKey).ToArray());
            byte[] subjectPublicKeyInfo = DerEncode(0x30, RsaAlgorithmIdentifier.Concat(bitString).ToArray());

            string base64 = Convert.ToBase64String(subjectPublicKeyInfo);
            var pem = new StringBuilder("-----BEGIN PUBLIC KEY-----\n");
            for (int i = 0; i < base64.Length; i += 64)
                pem.Append(base64, i, Math.Min(64, base64.Length - i)).Append('\n');
            pem.Append("-----END PUBLIC KEY-----\n");
            return pem.ToString();
        }

        /// <summary>
        /// A positive big-endian integer as DER INTEGER: no leading zero bytes, but one zero byte
        /// in front when the top bit is set, so it does not read as negative.
        /// </summary>
        private static byte[] DerInteger(byte[] bigEndian)
        {
            byte[] magnitude = bigEndian.SkipWhile(b => b == 0).ToArray();
            if (magnitude.Length == 0 || magnitude[0] >= 0x80)
                magnitude = new byte[] { 0x00 }.Concat(magnitude).ToArray();
            return DerEncode(0x02, magnitude);
        }

        /// <summary>
        /// Tag, length (short form below 128, else 0x80 + the count of length bytes) and content.
        /// </summary>
        private static byte[] DerEncode(byte tag, byte[] content)
        {
            var der = new MemoryStream();
            der.WriteByte(tag);
            if (content.Length < 0x80)
            {
                der.WriteByte((byte) content.Length);
            }
            else
            {
                byte[] length = new[] { (byte) (content.Length >> 24), (byte) (content.Length >> 16), (byte) (content.Length >> 8), (byte) content.Length }
                    .SkipWhile(b => b == 0).ToArray();
                der.WriteByte((byte) (0x80 | length.Length));
                der.Write(length, 0, length.Length);
            }
            der.Write(content, 0, content.Length);
            return der.ToArray();
        }
    }
}
