/*
 * Wraps one SshConnection for binding and raises change notifications through NotifyModel.Set for
 * it and for a Filter string, which this class stores but does not apply.
 */
using ReSI.Models;
using ReSI.SSH;

namespace ReSI.ViewModels
{
    internal class SshConnectionViewModel : NotifyModel
    {
        private SshConnection _sshConnection;
        private string _filter;

        public SshConnection SshConnection
        {
            get { return _sshConnection; }
            set { Set(ref _sshConnection, value); }
        }

        public string Filter
        {
            get { return _filter; }
            set { Set(ref _filter, value); }
        }

        public SshConnectionViewModel(SshConnection sshConnection)
        {
            // Create view model
            SshConnection = sshConnection;
        }
    }
}
