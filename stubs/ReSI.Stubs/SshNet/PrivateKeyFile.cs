// Stand-in for the PrivateKeyFile of the modified SSH.NET build ReSI was written against, which
// no registry serves: SSH.NET 2023.0.0's PrivateKeyFile plus the static PrivateKeyIsValid check.

using System;
using System.IO;
using System.Text;
using Renci.SshNet.Common;

namespace ReSI
{
    public class PrivateKeyFile : Renci.SshNet.PrivateKeyFile
    {
        public PrivateKeyFile(Stream privateKey)
            : base(privateKey)
        {
        }

        public PrivateKeyFile(Stream privateKey, string passPhrase)
            : base(privateKey, passPhrase)
        {
        }

        /// <summary>
        /// True if keyText is a private key SSH.NET reads. An encrypted key counts as valid: its
        /// passphrase is asked for when it is used.
        /// </summary>
        public static bool PrivateKeyIsValid(string keyText)
        {
            try
            {
                using (new PrivateKeyFile(new MemoryStream(Encoding.Default.GetBytes(keyText))))
                    return true;
            }
            catch (SshPassPhraseNullOrEmptyException)
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
