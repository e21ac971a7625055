using System;
using System.Security.Cryptography;
using System.Text;
using ReSI.Crypto;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// ConfigCrypto as the config, the .resi files and the saved config password use it. Mono keeps
    /// the key of ProtectedData under XDG_CONFIG_HOME, which other tests point elsewhere.
    /// </summary>
    [Collection("AppState")]
    public class CryptoTests
    {
        [Fact]
        public void Encrypt_IsRandomisedAndDecryptsBack()
        {
            var password = ConfigCrypto.ToSecureString("secret");

            string first = ConfigCrypto.Encrypt("-----BEGIN RSA PRIVATE KEY-----\nä€", password);
            string second = ConfigCrypto.Encrypt("-----BEGIN RSA PRIVATE KEY-----\nä€", password);

            Assert.NotEqual(first, second);
            Assert.Equal("-----BEGIN RSA PRIVATE KEY-----\nä€", ConfigCrypto.Decrypt(first, password, true));
            Assert.Equal("-----BEGIN RSA PRIVATE KEY-----\nä€", ConfigCrypto.Decrypt(second, password, false));
        }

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

        [Fact]
        public void EmptySecret_NeedsNoPasswordAndRoundTrips()
        {
            var password = ConfigCrypto.ToSecureString("secret");

            Assert.Equal("", ConfigCrypto.Decrypt(null, null, true));
            Assert.Equal("", ConfigCrypto.Decrypt("", null, false));
            Assert.Equal("", ConfigCrypto.Decrypt(ConfigCrypto.Encrypt("", password), password, true));
            Assert.Equal("", ConfigCrypto.Decrypt(ConfigCrypto.Encrypt(null, password), password, true));
            // An empty password is a password of its own.
            var empty = ConfigCrypto.ToSecureString("");
            Assert.Equal("text", ConfigCrypto.Decrypt(ConfigCrypto.Encrypt("text", empty), empty, true));
        }

        [Fact]
        public void SavedConfigPassword_RoundTripsThroughProtectedData()
        {
            // As MainWindow.SaveConfigPassword stores it in Settings and LoadDataContext reads it.
            byte[] saved = ConfigCrypto.EncryptInProtectedData(Encoding.UTF8.GetBytes(ConfigCrypto.ToInsecureString(ConfigCrypto.ToSecureString("päss"))), DataProtectionScope.CurrentUser);
            string setting = Convert.ToBase64String(saved);

            byte[] read = ConfigCrypto.DecryptInProtectedData(Convert.FromBase64String(setting), DataProtectionScope.CurrentUser);

            Assert.Equal("päss", ConfigCrypto.ToSecureString(Encoding.UTF8.GetString(read)).ToInsecureString());
            // A cancelled password dialog leaves no SecureString.
            Assert.Null(ConfigCrypto.ToInsecureString(null));
        }
    }
}
