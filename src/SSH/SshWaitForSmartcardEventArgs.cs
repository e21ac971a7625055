/*
 * Event data holding a single IsAuth flag, set by the constructor and writable later.
 */
using System;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ReSI.SSH
{
    public class SshWaitForSmartcardEventArgs : EventArgs
    {
        public bool IsAuth { get; set; }

        public SshWaitForSmartcardEventArgs(bool isauth)
        {
            IsAuth = isauth;
        }
    }
}
