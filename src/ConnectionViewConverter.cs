using System;
using System.Globalization;
using System.Windows.Data;
using ReSI.L2TP;
using ReSI.Models;
using ReSI.SSH;
using ReSI.UserControls;
using ReSI.ViewModels;

namespace ReSI
{
    /// <summary>
    /// Gives the connection selected in a RendezvousConnectionBrowser a view of its own, so that
    /// each view's Loaded sets it up for that connection alone: OperatorView (which makes its own
    /// view model from the SshConnection) when the rendezvous connection has an operator, else
    /// SshConnectionView or L2tpConnectionView with the view model they expect.
    /// Values: the selected connection and the rendezvous connection's operator.
    /// </summary>
    internal class ConnectionViewConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var sshConnection = values[0] as SshConnection;
            if (sshConnection != null && values[1] is Operator)
                return new OperatorView { DataContext = sshConnection };
            if (sshConnection != null)
                return new SshConnectionView { DataContext = new SshConnectionViewModel(sshConnection) };

            var l2tpConnection = values[0] as L2tpConnection;
            if (l2tpConnection != null)
                return new L2tpConnectionView { DataContext = new L2tpConnectionViewModel(l2tpConnection) };

            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
