/*
 * Code-behind for a connection browser whose buttons carry an SSH connection, an L2TP connection
 * or an SSH forwarding in their Tag. One click handler checks the Tag's type and toggles that
 * object, stopping it when connected and starting it otherwise. When the history setting is on,
 * some starts first ask for a reason in a modal dialog and pass that reason to Start. A second
 * handler opens a modal RoleWindow for a Role held in a control's Tag. Problems are reported
 * through Logging.Error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ReSI.Extensions;
using ReSI.L2TP;
using ReSI.Models;
using ReSI.Properties;
using ReSI.SSH;
using ReSI.ViewModels;
using ReSI.Views;

namespace ReSI.UserControls
{
    /// <summary>
    ///     Interaction logic for RendezvousConnectionBrowser.xaml
    /// </summary>
    public partial class RendezvousConnectionBrowser
    {
        #region Constructor

        public RendezvousConnectionBrowser()
        {
            InitializeComponent();
        }

        #endregion

        #region Events

        private void StartConnection_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null)
            {
                Logging.Error("ButtonNull", true);
                return;
            }

            var viewModel = DataContext as RendezvousConnectionViewModel;
            if (viewModel == null)
            {
                Logging.Error("DataContextNull", true);
                return;
            }

            // The Tag's runtime type picks the branch; a Tag of any other type falls through all
            // three branches and nothing happens.
            var tag = btn.Tag;
            try
            {
                // The reason stays empty unless the reason dialog runs, so starts made without the
                // history setting pass an empty reason.
                var reason = "";
                if (tag is SshConnection)
                {
                    var sshConnection = tag as SshConnection;

                    if (sshConnection.IsConnected)
                    {
                        sshConnection.Stop();
                    }
                    else
                    {
                        // With an Operator set, the SSH connection starts as that operator and no
                        // reason is asked; otherwise it starts as the Maintainer, after the reason
                        // dialog if history is active.
                        if (viewModel.RendezvousConnection.Operator != null)
                        {
                            sshConnection.Start(viewModel.RendezvousConnection.Operator, viewModel.RendezvousConnection,
                                reason);
                        }
                        else
                        {
                            if (Properties.Settings.Default.ActivateHistory)
                            {
                                var vm = new AskReasonViewModel {Connecting = true, AskReason = true};
                                var reasonDialog = new AskReasonView
                                {
                                    Owner = Window.GetWindow(this),
                                    DataContext = vm
                                };
                                // ShowDialog blocks until the dialog closes; a DialogResult that
                                // is null or false returns before Start, so cancelling the dialog
                                // leaves the connection stopped.
                                reasonDialog.ShowDialog();
                                reason = vm.Reason;
                                if (!reasonDialog.DialogResult.HasValue || !reasonDialog.DialogResult.Value)
                                {
                                    return;
                                }
                            }

                            sshConnection.Start(viewModel.RendezvousConnection.Maintainer,
                                viewModel.RendezvousConnection, reason);
                        }
                    }
                }
                else if (tag is L2tpConnection)
                {
                    var l2tpConnection = tag as L2tpConnection;

                    if (l2tpConnection.IsConnected)
                    {
                        l2tpConnection.Stop();
                    }
                    else
                    {
                        if (Properties.Settings.Default.ActivateHistory)
                        {
                            var vm = new AskReasonViewModel {Connecting = true, AskReason = true};
                            var reasonDialog = new AskReasonView
                            {
                                Owner = Window.GetWindow(this),
                                DataContext = vm
                            };
                            reasonDialog.ShowDialog();
                            reason = vm.Reason;
                            if (!reasonDialog.DialogResult.HasValue || !reasonDialog.DialogResult.Value)
                            {
                                return;
                            }
                        }

                        // L2TP connections skip the Operator check and always start as the
                        // Maintainer.
                        l2tpConnection.Start(viewModel.RendezvousConnection.Maintainer, reason);
                    }
                }
                else if (tag is SshForwarding)
                {
                    var forwarding = tag as SshForwarding;
                    // A forwarding without a ForwardedPort is ignored; otherwise the port itself
                    // is started or stopped, with the forwarding's IsConnected deciding which.
                    if (forwarding.ForwardedPort == null) return;

                    if (forwarding.IsConnected)
                    {
                        forwarding.ForwardedPort.Stop();
                    }
                    else
                    {
                        forwarding.ForwardedPort.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from Start, Stop or the dialog are logged here, so they do not leave
                // the click handler.
                Logging.Error(ex, true);
            }
        }

        private void ShowUser(object sender, RoutedEventArgs e)
        {
            var btn = sender as Control;
            if (btn == null) return;

            var role = btn.Tag as Role;
            if (role == null) return;

            // The window gets the role as its DataContext and the hosting window as its Owner;
            // ShowDialog blocks until it closes.
            var roleWindow = new RoleWindow
            {
                DataContext = role,
                Owner = Window.GetWindow(this)
            };
            roleWindow.ShowDialog();
        }

        #endregion
    }
}
