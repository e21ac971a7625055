// Stand-in for SmartCardAuthenticationMethod of the modified SSH.NET build ReSI was written
// against, which no registry serves: "publickey" authentication with smart-card keys. SSH.NET
// 2023.0.0's public PrivateKeyAuthenticationMethod does the protocol; it offers each key in turn
// and signs through the key's own KeyHostAlgorithm.

using System.Collections.Generic;
using Renci.SshNet.Security;

namespace ReSI
{
    public class SmartCardAuthenticationMethod : Renci.SshNet.PrivateKeyAuthenticationMethod
    {
        public SmartCardAuthenticationMethod(string username, KeyHostAlgorithm[] keys)
            : base(username, new KeySource(keys))
        {
        }

        /// <summary>
        /// Hands the keys to SSH.NET as one key source.
        /// </summary>
        private class KeySource : Renci.SshNet.IPrivateKeySource
        {
            public KeySource(KeyHostAlgorithm[] keys)
            {
                HostKeyAlgorithms = keys;
            }

            public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; private set; }
        }
    }
}
