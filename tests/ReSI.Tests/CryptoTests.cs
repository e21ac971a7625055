using System;
using System.Security.Cryptography;
using ReSI.Crypto;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// ConfigCrypto as the config and the .resi files use it.
    /// </summary>
    public class CryptoTests
    {
        [Fact]
        public void Decrypt_WrongPasswordOrDamagedTextThrows()
        {
            string cipher = ConfigCrypto.Encrypt("text", ConfigCrypto.ToSecureString("secret"));
            // A changed IV byte still decrypts with valid padding; only the HMAC notices.
            byte[] damaged = Convert.FromBase64String(cipher);
            damaged[16] ^= 1;

            Assert.Throws<CryptographicException>(() => ConfigCrypto.Decrypt(cipher, ConfigCrypto.ToSecureString("Secret"), true));
            Assert.Throws<CryptographicException>(() => ConfigCrypto.Decrypt(cipher, ConfigCrypto.ToSecureString("Secret"), false));
            Assert.Throws<CryptographicException>(() => ConfigCrypto.Decrypt(cipher, null, true));
            Assert.Throws<CryptographicException>(() => ConfigCrypto.Decrypt(Convert.ToBase64String(damaged), ConfigCrypto.ToSecureString("secret"), true));
            Assert.Throws<CryptographicException>(() => ConfigCrypto.Decrypt("no cipher text", ConfigCrypto.ToSecureString("secret"), true));
        }
    }
}
