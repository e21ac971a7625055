using System;
using System.Globalization;
using System.Windows.Data;
using ReSI.L2TP;
using ReSI.SSH;
using ReSI.ViewModels;

namespace ReSI
{
    /// <summary>
    /// Wraps the connection selected in a RendezvousConnectionBrowser in the view model its view
    /// expects: SshConnectionViewModel for SshConnectionView, L2tpConnectionViewModel for
    /// L2tpConnectionView. Any other value is passed through.
    /// </summary>
    internal class ConnectionViewModelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var sshConnection = value as SshConnection;
            if (sshConnection != null) return new SshConnectionViewModel(sshConnection);

            var l2tpConnection = value as L2tpConnection;
            if (l2tpConnection != null) return new L2tpConnectionViewModel(l2tpConnection);

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
