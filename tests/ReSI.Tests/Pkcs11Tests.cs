/*
 * Tests two pieces of smart card code without a card: the public key PEM made by SmartCardKey, and
 * Pkcs11Session.GetAttributeValue, which is given a function that plays the token's attribute
 * call. The PEM test writes the key to a temp file and has the openssl command line tool print its
 * modulus and exponent, so openssl must be on the PATH. The attribute tests count how many times
 * the function is called and check that results come back in request order, and that a failing
 * first call ends the read with a Pkcs11Exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ReSI.Models;
using ReSI.SSH.Pkcs11;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// No PKCS#11 library of the Windows ABI loads here and a card is a device, so these test the
    /// logic beneath the native calls, with the token's part played in process.
    /// </summary>
    public class Pkcs11Tests
    {
        [Fact]
        public void SmartCardKeyPem_ParsesBackToTheKey()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string pem = new SmartCardKey("2048 Bit RSA Public Key", "01", rsa).Pem;

                // TrimEnd drops the final newline, so Split yields no empty last element.
                string[] lines = pem.TrimEnd('\n').Split('\n');
                Assert.Equal("-----BEGIN PUBLIC KEY-----", lines.First());
                Assert.Equal("-----END PUBLIC KEY-----", lines.Last());
                // This skips the header, the footer and the last body line, which may be short. A
                // 2048-bit SubjectPublicKeyInfo is 294 bytes, or 392 base64 characters. That makes
                // six full lines of 64 plus one of 8.
                Assert.All(lines.Skip(1).Take(lines.Length - 3), l => Assert.Equal(64, l.Length));

                string file = Path.GetTempFileName();
                try
                {
                    File.WriteAllText(file, pem);
                    // -modulus prints "Modulus=" followed by uppercase hex, and -text prints the
                    // exponent line.
                    string parsed = Run("openssl", "rsa -pubin -noout -modulus -text -in " + file);
                    RSAParameters p = rsa.ExportParameters(false);
                    // BitConverter gives uppercase hex separated by dashes. Removing the dashes
                    // matches openssl's form.
                    Assert.Contains("Modulus=" + BitConverter.ToString(p.Modulus).Replace("-", ""), parsed);
                    Assert.Contains("Exponent: 65537 (0x10001)", parsed);
                }
                finally
                {
                    // The temp file is deleted even when openssl fails or an assertion throws.
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void Attributes_EncodeAsTheTokenStores_AndReadBackInRequestOrder()
        {
            // CKO_PRIVATE_KEY is 3 and is stored as a 4-byte value, least significant byte first.
            // A boolean takes a single byte.
            Assert.Equal(new byte[] { 3, 0, 0, 0 }, new Pkcs11ObjectAttribute(Cka.Class, Cko.PrivateKey).GetValueAsByteArray());
            Assert.Equal(new byte[] { 1 }, new Pkcs11ObjectAttribute(Cka.Sign, true).GetValueAsByteArray());

            // The token's values by type; it answers each template entry by its type.
            var stored = new Dictionary<uint, byte[]>
            {
                { (uint) Cka.Label, System.Text.Encoding.UTF8.GetBytes("Authentication") },
                { (uint) Cka.Value, new byte[] { 0x30, 0x82, 0x01, 0x0A } },
                { (uint) Cka.Id, new byte[] { 0x0A, 0x1B } }
            };
            int calls = 0;
            // The request order Id, Value, Label differs from the dictionary's order, which shows
            // the results follow the request.
            List<Pkcs11ObjectAttribute> attributes = Pkcs11Session.GetAttributeValue(new List<Cka> { Cka.Id, Cka.Value, Cka.Label },
                template =>
                {
                    calls++;
                    for (int i = 0; i < template.Length; i++)
                    {
                        // The token answers by attribute type, not by position in the template.
                        byte[] value = stored[template[i].Type];
                        // When Value is null, only the length is reported. This is the PKCS#11
                        // length query that comes before the fetch into buffers.
                        if (template[i].Value != IntPtr.Zero)
                            Marshal.Copy(value, 0, template[i].Value, value.Length);
                        template[i].ValueLen = (uint) value.Length;
                    }
                    return Ckr.OK;
                });

            // One call is the length query and the other fills the buffers.
            Assert.Equal(2, calls);
            Assert.Equal(new byte[] { 0x0A, 0x1B }, attributes[0].GetValueAsByteArray());
            Assert.Equal(new byte[] { 0x30, 0x82, 0x01, 0x0A }, attributes[1].GetValueAsByteArray());
            Assert.Equal("Authentication", attributes[2].GetValueAsString());
        }

        [Fact]
        public void UnavailableAttribute_ThrowsWithItsCkr()
        {
            int calls = 0;
            var e = Assert.Throws<Pkcs11Exception>(() => Pkcs11Session.GetAttributeValue(new List<Cka> { Cka.Id, Cka.Value },
                template =>
                {
                    calls++;
                    // 0xFFFFFFFF is CK_UNAVAILABLE_INFORMATION for a 32-bit length.
                    template[1].ValueLen = 0xFFFFFFFF;
                    return Ckr.ATTRIBUTE_SENSITIVE;
                }));

            // RV carries the Ckr that the token call returned.
            Assert.Equal(Ckr.ATTRIBUTE_SENSITIVE, e.RV);
            // A single call shows that a failing length query is not followed by a fetch.
            Assert.Equal(1, calls);
        }

        private static string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // The output is read before WaitForExit, so a full pipe cannot stall the child
                // process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit, such as a PEM that openssl rejects, fails the test.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
