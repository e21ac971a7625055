using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ReSI.Crypto
{
    /// <summary>
    /// Encrypts the secrets of the config and of exported files with a password. The text form is
    /// Base64 of salt, IV, AES ciphertext and an HMAC over the three, so the same text gives a
    /// different result each time and a wrong password is always detected.
    /// </summary>
    public static class ConfigCrypto
    {
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int KeySize = 32;
        private const int MacSize = 32;
        private const int Iterations = 10000;

        /// <summary>
        /// Encrypts the text with a key derived from the password; null is taken as "".
        /// </summary>
        public static string Encrypt(string plainText, SecureString password)
        {
            byte[] salt = RandomBytes(SaltSize);
            byte[] iv = RandomBytes(IvSize);
            byte[] encKey, macKey;
            DeriveKeys(password, salt, out encKey, out macKey);

            byte[] cipher;
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(encKey, iv))
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }

            using (var stream = new MemoryStream())
            {
                stream.Write(salt, 0, salt.Length);
                stream.Write(iv, 0, iv.Length);
                stream.Write(cipher, 0, cipher.Length);
                byte[] mac = ComputeMac(macKey, stream.GetBuffer(), (int)stream.Length);
                stream.Write(mac, 0, mac.Length);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Decrypts a text made by Encrypt. Null or empty input gives "" without using the password.
        /// A wrong password or damaged text throws a CryptographicException.
        /// </summary>
        /// <param name="cipherText">the text from Encrypt</param>
        /// <param name="password">the password it was encrypted with</param>
        /// <param name="isSecret">true for secret fields, false for the config's check key; both are
        /// decrypted and checked alike</param>
        public static string Decrypt(string cipherText, SecureString password, bool isSecret)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;

            byte[] data;
            try
            {
                data = Convert.FromBase64String(cipherText);
            }
            catch (FormatException ex)
            {
                throw new CryptographicException("The encrypted text is damaged.", ex);
            }
            if (data.Length < SaltSize + IvSize + MacSize + 16)
                throw new CryptographicException("The encrypted text is damaged.");

            byte[] salt = new byte[SaltSize];
            byte[] iv = new byte[IvSize];
            Buffer.BlockCopy(data, 0, salt, 0, SaltSize);
            Buffer.BlockCopy(data, SaltSize, iv, 0, IvSize);
            byte[] encKey, macKey;
            DeriveKeys(password, salt, out encKey, out macKey);

            int macOffset = data.Length - MacSize;
            byte[] mac = ComputeMac(macKey, data, macOffset);
            // Every byte is compared, so the time taken tells nothing about where they differ.
            int diff = 0;
            for (int i = 0; i < MacSize; i++)
                diff |= mac[i] ^ data[macOffset + i];
            if (diff != 0)
                throw new CryptographicException("Wrong password or damaged encrypted text.");

            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(encKey, iv))
            {
                int offset = SaltSize + IvSize;
                byte[] plain = decryptor.TransformFinalBlock(data, offset, macOffset - offset);
                return Encoding.UTF8.GetString(plain);
            }
        }

        public static SecureString ToSecureString(string input)
        {
            var secure = new SecureString();
            foreach (char c in input ?? string.Empty)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// The plain text of a SecureString; null stays null.
        /// </summary>
        public static string ToInsecureString(this SecureString input)
        {
            if (input == null)
                return null;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
        }

        /// <summary>
        /// Protects data with DPAPI, so only the same user (or machine) can read it back.
        /// </summary>
        public static byte[] EncryptInProtectedData(byte[] data, DataProtectionScope scope)
        {
            return ProtectedData.Protect(data, null, scope);
        }

        public static byte[] DecryptInProtectedData(byte[] data, DataProtectionScope scope)
        {
            return ProtectedData.Unprotect(data, null, scope);
        }

        /// <summary>
        /// PBKDF2 from the password (null counts as "") gives the AES key and the HMAC key.
        /// </summary>
        private static void DeriveKeys(SecureString password, byte[] salt, out byte[] encKey, out byte[] macKey)
        {
            using (var kdf = new Rfc2898DeriveBytes(password.ToInsecureString() ?? string.Empty, salt, Iterations, HashAlgorithmName.SHA256))
            {
                encKey = kdf.GetBytes(KeySize);
                macKey = kdf.GetBytes(MacSize);
            }
        }

        private static byte[] ComputeMac(byte[] key, byte[] data, int count)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data, 0, count);
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
