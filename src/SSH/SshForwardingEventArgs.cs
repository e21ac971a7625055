/*
 * Tells listeners which SSH forwarding to add or remove.
 */
using System;

namespace ReSI.SSH
{
    public class SshForwardingEventArgs : EventArgs
    {
        public SshForwarding SshForwarding { get; set; }
        public bool AddForwarding { get; set; }
        public bool RemoveForwarding { get; set; }
    }
}
