/*
 * Code-behind for a view of one SSH connection's forwardings. After Loaded it listens to the view
 * model's PropertyChanged, and each change of Filter installs a text filter on the default
 * collection view of the connection's Forwardings. Click handlers start or stop a forwarding, run
 * its command or open its VNC window, and open a non-modal file exchange window. Double-clicking a
 * grid row runs the same path as the command button. Most handlers take the connection from the
 * SshConnectionViewModel in DataContext.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI.Views;
using ReSI_Resources.Properties;

namespace ReSI.UserControls
{
    /// <summary>
    ///     Interaction logic for SshConnectionView.xaml
    /// </summary>
    public partial class SshConnectionView
    {
        public SshConnectionView()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Subscribes on every Loaded event. The handler is removed first, so a control that is
        /// loaded again keeps a single subscription.
        /// </summary>
        private void SshConnectionView_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SshConnectionViewModel;
            if (viewModel == null) return;
            viewModel.PropertyChanged -= vm_PropertyChanged;
            viewModel.PropertyChanged += vm_PropertyChanged;
        }

        private void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
#pragma warning disable 4014
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
#pragma warning restore 4014
            {
                var viewModel = DataContext as SshConnectionViewModel;
                // Only Filter notifications matter; every other property change returns without
                // touching the view.
                if (e.PropertyName != "Filter" || viewModel == null) return;
                var sshConnectionsView = System.Windows.Data.CollectionViewSource.GetDefaultView(viewModel.SshConnection.Forwardings);
                // The property is read by reflection using the notified name, which at this point
                // is always Filter, and its text becomes the filter value.
                var value = viewModel.GetType().GetProperty(e.PropertyName).GetValue(viewModel, null).ToString();
                sshConnectionsView.Filter = w =>
                {
                    try
                    {
                        // These property paths of each forwarding are passed to
                        // FilterHelper.Filter together with the filter text; an exception while
                        // filtering one item is logged and that item is hidden.
                        var filters = new[]
                        {
                            "LocalBound", "LocalPort", "RemoteBound", "RemotePort", "Name", "Description", "FuserName",
                            "FuserDescription", "Command.Name", "TargetAddr", "TargetPort"
                        };
                        return FilterHelper.Filter(w as SSH.SshForwarding, filters, value);
                    }
                    catch (Exception ex)
                    {
                        Logging.Error(ex, true);
                        return false;
                    }
                };
            }));
        }

        private void CommandButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Control;
            if (btn == null) return;

            var connection = (DataContext as SshConnectionViewModel).SshConnection;
            if (connection == null) return;

            var tag = btn.Tag;
            if (tag is SSH.SshForwarding)
            {
                var forwarding = tag as SSH.SshForwarding;

                // Nothing runs while the connection itself is down; a forwarding that is not yet
                // running is started first, and the command runs only once RemoteStatus is true.
                if (!connection.IsConnected) return;
                if (!forwarding.IsConnected)
                    connection.StartForwarding(forwarding, true);
                if (!forwarding.RemoteStatus.HasValue || !forwarding.RemoteStatus.Value) return;
                if (forwarding.Command == null)
                {
                    Logging.Error(ReSI_Resources.Properties.Resources.CommandEmpty, true);
                    return;
                }

                // When Recording is true, the VNC window is opened instead of the command; when it
                // is null or false, control falls through to Command.Start.
                if (forwarding.Recording.HasValue)
                {
                    if (forwarding.Recording.Value)
                    {
                        // RecordingIcon_Click reads the forwarding from the sender's DataContext,
                        // and that also works for a double-clicked grid row, whose DataContext is
                        // its item.
                        RecordingIcon_Click(sender, e);
                        return;
                    }
                }

                forwarding.Command.Start(forwarding);
            }
            else
            {
                Logging.Error("Unexpected Object-Type: " + tag, true);
            }
        }

        private void StartConnection_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            if (btn == null) return;

            var tag = btn.Tag;
            var connection = (DataContext as SshConnectionViewModel).SshConnection;
            if (connection == null) return;

            try
            {
                if (tag is SSH.SshForwarding)
                {
                    var forwarding = tag as SSH.SshForwarding;

                    if (forwarding.IsConnected)
                    {
                        connection.StopForwarding(forwarding, false);
                    }
                    else
                    {
                        connection.StartForwarding(forwarding, true);
                    }
                }
                else
                {
                    Logging.Error("Unexpected Type: " + tag, true);
                }
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        private void RecordingIcon_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Control;
            if (btn == null) return;

            var forwarding = btn.DataContext as SSH.SshForwarding;
            if (forwarding == null) return;

            forwarding.StartVncWindow(false, null);
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as SshConnectionViewModel;
            if (vm == null) return;

            // Clearing goes through the view model's Filter property, the same property that
            // vm_PropertyChanged watches.
            vm.Filter = string.Empty;
        }

        private void ShareIcon_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Control;
            if (btn == null) return;

            // Here the view model comes from the button's Tag and the forwarding from the button's
            // DataContext, not from this control's DataContext.
            var vm = btn.Tag as SshConnectionViewModel;
            if (vm == null) return;

            var forwarding = btn.DataContext as SSH.SshForwarding;
            if (forwarding == null) return;

            var win = Window.GetWindow(this);
            if (win == null) return;

            // The window is shown non-modally, so it stays open next to the owner until it is
            // closed or the owner closes.
            var view = new FileExchangeWindow
            {
                DataContext = new FileExchangeViewModel(vm.SshConnection, forwarding),
                Owner = win
            };

            // Ties the file exchange window to the owner's lifetime, so it closes when the owner
            // closes; the tie is undone when the window closes first.
            CancelEventHandler closeView = (o, args) => view.Close();
            win.Closing += closeView;
            view.Closed += (o, args) => win.Closing -= closeView;
            view.Show();
        }

        private void DataGrid_OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Setting the row's Tag to its item lets CommandButton_Click, which reads Tag, treat a
            // double-clicked row like a command button; the RoutedEventArgs passed along are null.
            e.Row.Tag = e.Row.DataContext;
            e.Row.MouseDoubleClick += (o, args) => CommandButton_Click(e.Row, null);
        }
    }
}
