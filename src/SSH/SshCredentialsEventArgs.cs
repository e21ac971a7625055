/*
 * Carries what an SSH credentials request needs between the connection and whoever answers it: the
 * connection, user name, YubiKey and LDAP flags, an optional prompt, and the passphrase and Cancel
 * flag that a handler fills in.
 */
using System;
using System.Security;

namespace ReSI.SSH
{
    public class SshCredentialsEventArgs : EventArgs
    {
        public SshCredentialsEventArgs(SshConnection sshConnection, string username, bool isYubiKey, bool isLdap)
        {
            // Starts with an empty SecureString, so a handler can append to it without creating
            // one.
            Passphrase = new SecureString();

            SshConnection = sshConnection;
            IsYubiKey = isYubiKey;
            IsLdap = isLdap;
            Username = username;
        }

        public SshCredentialsEventArgs(SshConnection sshConnection, string username, bool isYubiKey, bool isLdap, string prompt)
            : this(sshConnection, username, isYubiKey, isLdap)
        {
            Prompt = prompt;
        }

        public SecureString Passphrase { get; set; }

        public SshConnection SshConnection { get; private set; }

        public bool IsYubiKey { get; private set; }

        public bool IsLdap { get; private set; }

        public bool Cancel { get; set; }

        public string Username { get; set; }
        public string Prompt { get; set; }
    }
}
