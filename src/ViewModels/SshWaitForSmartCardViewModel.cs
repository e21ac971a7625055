using ReSI.Models;
using ReSI.SSH;

namespace ReSI.ViewModels
{
    internal class SshWaitForSmartCardViewModel : NotifyModel
    {
        private bool _isAuth;

        /// <summary>
        /// Only one of these two fields is set, depending on which constructor ran.
        /// </summary>
        public readonly SshConnection SshConnection;

        public readonly SmartCardSettingsViewModel SmartCardSettingsViewModel;

        public bool IsAuth
        {
            get { return _isAuth; }
            set { Set(ref _isAuth, value, true, "IsAuth"); }
        }

        public SshWaitForSmartCardViewModel(SshConnection sshcon, bool isauth)
        {
            SshConnection = sshcon;
            IsAuth = isauth;
        }

        public SshWaitForSmartCardViewModel(SmartCardSettingsViewModel scsvm, bool isauth)
        {
            SmartCardSettingsViewModel = scsvm;
            IsAuth = isauth;
        }

        public void CancelSearch()
        {
            // Only the SshConnection constructor gives a search to cancel; with the settings
            // constructor SshConnection is null and the window waits for the reader.
            if (SshConnection != null) SshConnection.CancelSmartCardSearch();
        }
    }
}
