using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Security;
using Xunit;

namespace ReSI.SshTests
{
    /// <summary>
    /// Smart-card login as SshConnection joins it: the card's public key as a SmartCardRsaKey
    /// whose signing goes to the token, offered by SmartCardAuthenticationMethod. No card is here,
    /// so the token's CKM_RSA_PKCS is played with an in-process RSA key; the server checks the
    /// signature.
    /// </summary>
    [Collection("SshServer")]
    public class SmartCardSshTests
    {
        private readonly SshServerFixture _server;

        public SmartCardSshTests(SshServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void ServerAcceptsTheSignatureOfTheCardKey()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                RSAParameters p = rsa.ExportParameters(true);
                int signed = 0;
                var key = new SmartCardRsaKey(SshBigInteger(p.Modulus), SshBigInteger(p.Exponent), new byte[] { 0x01 }, (data, id) =>
                {
                    signed++;
                    return TokenSign(p, data);
                });
                var keyAlgorithm = new KeyHostAlgorithm("ssh-rsa", key);
                File.AppendAllText(Path.Combine(_server.Dir, "authorized_keys"), "ssh-rsa " + Convert.ToBase64String(keyAlgorithm.Data) + "\n");

                var method = new SmartCardAuthenticationMethod("root", new[] { keyAlgorithm });
                using (var client = new Renci.SshNet.SshClient(new ConnectionInfo("127.0.0.1", _server.Port, "root", method)))
                {
                    client.Connect();
                    Assert.True(client.IsConnected);
                }
                Assert.Equal(1, signed);
            }
        }

        /// <summary>
        /// What a card does for CKM_RSA_PKCS: PKCS#1 v1.5 block type 1 padding of the input, then
        /// the RSA private-key operation.
        /// </summary>
        private static byte[] TokenSign(RSAParameters key, byte[] input)
        {
            int k = key.Modulus.Length;
            var block = new byte[k];
            block[1] = 0x01;
            for (int i = 2; i < k - input.Length - 1; i++)
                block[i] = 0xFF;
            Array.Copy(input, 0, block, k - input.Length, input.Length);

            System.Numerics.BigInteger s = System.Numerics.BigInteger.ModPow(Positive(block), Positive(key.D), Positive(key.Modulus));
            byte[] signature = s.ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();
            return new byte[k - signature.Length].Concat(signature).ToArray();
        }

        private static System.Numerics.BigInteger Positive(byte[] bigEndian)
        {
            return new System.Numerics.BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
        }

        private static Renci.SshNet.Common.BigInteger SshBigInteger(byte[] bigEndian)
        {
            return new Renci.SshNet.Common.BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
        }
    }
}
