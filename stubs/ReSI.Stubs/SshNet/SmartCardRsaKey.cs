// Stand-in for SmartCardRsaKey of the modified SSH.NET build ReSI was written against, which no
// registry serves: an RSA key whose private half stays on a smart card. Built on SSH.NET 2023.0.0's
// public RsaKey and DigitalSignature; signing hands the card the data to sign through a callback.

using System;
using System.Linq;
using System.Security.Cryptography;
using Renci.SshNet.Security;
using Renci.SshNet.Security.Cryptography;

namespace ReSI
{
    /// <summary>
    /// An RSA public key (modulus, exponent) with the CKA_ID of its private key on the card.
    /// </summary>
    public class SmartCardRsaKey : RsaKey
    {
        private readonly SmartCardDigitalSignature _digitalSignature;

        /// <summary>
        /// sign(data, ckaId) must return the card's CKM_RSA_PKCS signature of data, which is the
        /// DER DigestInfo to be padded and signed.
        /// </summary>
        public SmartCardRsaKey(Renci.SshNet.Common.BigInteger modulus, Renci.SshNet.Common.BigInteger exponent, byte[] ckaId,
            Func<byte[], byte[], byte[]> sign)
        {
            Public = new[] { exponent, modulus };
            _digitalSignature = new SmartCardDigitalSignature(this, ckaId, sign);
        }

        protected override DigitalSignature DigitalSignature
        {
            get { return _digitalSignature; }
        }

        /// <summary>
        /// The "ssh-rsa" signature (RFC 4253 6.6: RSASSA-PKCS1-v1_5 with SHA-1, as SSH.NET signs
        /// ssh-rsa). The card pads and signs with CKM_RSA_PKCS only, so it is handed the DER
        /// DigestInfo of the SHA-1 hash.
        /// </summary>
        private class SmartCardDigitalSignature : DigitalSignature
        {
            // DER of DigestInfo { AlgorithmIdentifier { id-sha1 (1.3.14.3.2.26), NULL }, OCTET STRING (20) }
            // before the hash (RFC 8017 9.2, note 1).
            private static readonly byte[] Sha1DigestInfoPrefix =
                { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 };

            private readonly RsaKey _key;
            private readonly byte[] _ckaId;
            private readonly Func<byte[], byte[], byte[]> _sign;

            public SmartCardDigitalSignature(RsaKey key, byte[] ckaId, Func<byte[], byte[], byte[]> sign)
            {
                _key = key;
                _ckaId = ckaId;
                _sign = sign;
            }

            public override byte[] Sign(byte[] input)
            {
                byte[] hash;
                using (SHA1 sha1 = SHA1.Create())
                {
                    hash = sha1.ComputeHash(input);
                }
                return _sign(Sha1DigestInfoPrefix.Concat(hash).ToArray(), _ckaId);
            }

            /// <summary>
            /// Verifying needs only the public key, which SSH.NET's own RSA signature does.
            /// </summary>
            public override bool Verify(byte[] input, byte[] signature)
            {
                using (var rsaSignature = new RsaDigitalSignature(_key))
                {
                    return rsaSignature.Verify(input, signature);
                }
            }
        }
    }
}
