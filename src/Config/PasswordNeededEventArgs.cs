/*
 * Asks a handler for a file's passphrase, or lets it cancel.
 */
using System.Security;

namespace ReSI.Config
{
    public class PasswordNeededEventArgs : System.EventArgs
    {
        public string Filename { get; set; }
        public bool Cancel { get; set; }
        public SecureString Passphrase { get; set; }
    }
}
