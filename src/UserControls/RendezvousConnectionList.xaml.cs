/*
 * A WPF list of rendezvous connections that works against the MainWindowViewModel found in its
 * DataContext and raises its own click and double-click events for the host window. When the
 * DataContext changes, it moves its PropertyChanged subscription to the new view model. A change
 * of Filter then rebuilds the filter on the collection's default view and auto-selects a lone
 * match. Removing a connection stops its SSH and L2TP connections, closes its open document and
 * may drop an unused maintainer and operator after a second prompt. Export and import go through
 * file dialogs, and imports, including dropped files, are handed to MainWindow.Import.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using ReSI.Config;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI.Views;
using CommandBinding = System.Windows.Input.CommandBinding;
using Exporter = ReSI.Config.Exporter;
using ReSI_Resources.Properties;
using TaskDialog = TaskDialogInterop.TaskDialog;
using TaskDialogOptions = TaskDialogInterop.TaskDialogOptions;

namespace ReSI.UserControls
{
    /// <summary>
    /// Interaction logic for RendezvousConnectionList.xaml
    /// </summary>
    public partial class RendezvousConnectionList : UserControl
    {
        public RendezvousConnectionList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised by double clicks, by Return on an item (with null args) and by the Open command
        /// (with the selected connection as sender), so subscribers must handle both kinds of
        /// sender and null args.
        /// </summary>
        public event RoutedEventHandler ElementDoubleClick;
        /// <summary>
        /// Also raised by the filter handler when exactly one connection matches, with that
        /// connection as sender and null args.
        /// </summary>
        public event RoutedEventHandler ElementClick;

        protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Without subscribers the event is null, and invoking it would throw.
            if (ElementDoubleClick != null)
            {
                this.ElementDoubleClick(sender, e);
            }
        }

        private void Handle_Click(object sender, MouseButtonEventArgs e)
        {
            if (ElementClick != null)
            {
                this.ElementClick(sender, e);
            }
        }

        #region Events

        /// <summary>
        /// Attaches to PropertyChanged event
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">payload</param>
        private void viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // BeginInvoke queues the work on the application dispatcher, so the view and the
            // selection are touched on the UI thread, after the property change has returned.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                //Get DataContext
                if (!(DataContext is MainWindowViewModel viewModel) || e.PropertyName != "Filter")
                    return;

                // The default view is shared by every binding to this collection that has no view
                // of its own, so this filter applies to all of them.
                var view = CollectionViewSource.GetDefaultView(viewModel.RendezvousConnections);
                // The property name is read by reflection; the guard above limits it to Filter.
                // The text is captured once, so each later Filter change installs a new predicate.
                string filter = viewModel.GetType().GetProperty(e.PropertyName).GetValue(viewModel, null).ToString();

                //Apply and run Filter
                view.Filter = w =>
                {
                    // A predicate that throws is logged and hides that item, so the view's refresh
                    // is not aborted.
                    try
                    {
                        // Only the Name property is matched against the filter text.
                        string[] properties = new[] { "Name" };
                        return FilterHelper.Filter(w as RendezvousConnection, properties, filter);
                    }
                    catch (Exception fex)
                    {
                        Logging.Error(fex, true);
                        return false;
                    }
                };
                {
                    // Setting Filter refreshes the view, so enumerating it yields only the
                    // connections that pass the new predicate.
                    var theView = view.Cast<RendezvousConnection>();

                    //Automatically select if just one element is available
                    if (theView.Count() == 1)
                    {
                        // With exactly one match, it is selected and reported as a click; with
                        // zero or several matches, the selection is left as it was.
                        RendezvousConnectionsList.SelectedItem = theView.FirstOrDefault();
                        if (RendezvousConnectionsList.SelectedItem != null)
                            Handle_Click(RendezvousConnectionsList.SelectedItem, null);
                    }
                }

            }));
        }

        /// <summary>
        /// Unhooking the old view model first means a replaced view model can no longer trigger
        /// filtering in this control.
        /// </summary>
        private void RendezvousConnectionList_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is MainWindowViewModel oldViewModel)
            {
                oldViewModel.PropertyChanged -= viewModel_PropertyChanged;
            }
            if (!(DataContext is MainWindowViewModel viewModel))
            {
                return;
            }
            Logging.Debug("Attaching to Properties");
            // Subscribed on every DataContext change; the previous view model's handler is removed
            // above, so each view model holds at most one.
            viewModel.PropertyChanged += viewModel_PropertyChanged;
        }

        private void RemoveRcon_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(DataContext is MainWindowViewModel viewModel))
                {
                    return;
                }

                // The selection is copied because removing connections from the bound collection
                // changes SelectedItems during the loop below.
                var toRemove =
                    new List<RendezvousConnection>(RendezvousConnectionsList.SelectedItems.Cast<RendezvousConnection>());

                //Ask
                TaskDialogOptions options = new TaskDialogOptions()
                {
                    Title = ReSI_Resources.Properties.Resources.AskReallyRemove,
                    MainInstruction = string.Format(ReSI_Resources.Properties.Resources.ReallyRemove, ReSI_Resources.Properties.Resources.RendezvousConnection, string.Join(", ", toRemove.Select(r => r.Name))),
                    Owner = Window.GetWindow(this),
                    CustomButtons = new[] { ReSI_Resources.Properties.Resources._Yes, ReSI_Resources.Properties.Resources._No },
                    MainIcon = TaskDialogInterop.VistaTaskDialogIcon.Information
                };

                var result = TaskDialog.Show(options);
                // Button 0 is Yes; any other result, including closing the dialog, cancels the
                // whole removal.
                if (result.CustomButtonResult != 0)
                {
                    return;
                }

                // Each connection is torn down in turn: live SSH connections stopped, L2TP
                // connections stopped and their phonebook entries removed, its open document
                // closed, then it is removed from the collection and disposed.
                foreach (var rendezvousConnection in toRemove)
                {
                    //Close SSH Connection
                    foreach (var sshConnection in rendezvousConnection.SshConnections.Where(sshConnection => sshConnection.IsConnected))
                    {
                        sshConnection.Stop();
                    }
                    //Close Phonebook entry
                    foreach (var l2TpConnection in rendezvousConnection.L2tpConnections)
                    {
                        if (l2TpConnection.IsConnected)
                        {
                            l2TpConnection.Stop();
                        }
                        l2TpConnection.RemovePhonebookEntry();
                    }

                    //Also close document connection, if open
                    var openDocument = viewModel.Documents.FirstOrDefault(d => d.RendezvousConnection.ID == rendezvousConnection.ID);
                    if (openDocument != null && viewModel.Documents.Contains(openDocument))
                    {
                        viewModel.Documents.Remove(openDocument);
                    }
                    viewModel.RendezvousConnections.Remove(rendezvousConnection);
                    rendezvousConnection.Dispose();
                    Logging.Info(string.Format(ReSI_Resources.Properties.Resources.Removed, ReSI_Resources.Properties.Resources.RendezvousConnection, rendezvousConnection.Name));

                    //Remove maintainer and operator, if not used anymore
                    if (rendezvousConnection.Maintainer == null || !viewModel.RendezvousConnections.Any(r => r.MaintainerId == rendezvousConnection.MaintainerId))
                    {
                        // Reached only when the maintainer is null or no remaining connection
                        // shares its MaintainerId; this adds the same test for the operator.
                        // Because this connection has already been removed from the collection, it
                        // does not count as a user.
                        if (rendezvousConnection.Operator == null || !viewModel.RendezvousConnections.Any(r => r.OperatorId == rendezvousConnection.OperatorId))
                        {
                            //Ask if we should remove too
                            options = new TaskDialogOptions()
                            {
                                Title = ReSI_Resources.Properties.Resources.AskReallyRemove,
                                MainInstruction = string.Format(ReSI_Resources.Properties.Resources.ReallyRemoveUnusedRole, (rendezvousConnection.Operator != null ? rendezvousConnection.Operator.Name : rendezvousConnection.Maintainer != null ? rendezvousConnection.Maintainer.Name : "Unknown")),
                                Owner = Window.GetWindow(this),
                                CustomButtons = new[] { ReSI_Resources.Properties.Resources._Yes, ReSI_Resources.Properties.Resources._No },
                                MainIcon = TaskDialogInterop.VistaTaskDialogIcon.Information
                            };

                            result = TaskDialog.Show(options);
                            // Only an explicit Yes removes the roles. The prompt and the log name
                            // the operator first and fall back to the maintainer.
                            if (result.CustomButtonResult != null && result.CustomButtonResult == 0)
                            {
                                if (rendezvousConnection.Maintainer != null)
                                {
                                    viewModel.Maintainers.Remove(rendezvousConnection.Maintainer);
                                }
                                if (rendezvousConnection.Operator != null)
                                {
                                    viewModel.Operators.Remove(rendezvousConnection.Operator);
                                }
                                Logging.Info(string.Format(ReSI_Resources.Properties.Resources.Removed, ReSI_Resources.Properties.Resources.Role, rendezvousConnection.Operator != null ? rendezvousConnection.Operator.Name : rendezvousConnection.Maintainer != null ? rendezvousConnection.Maintainer.Name : "Unknown"));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining removals; connections handled before it stay
                // removed.
                Logging.Error(ex, true);
            }
        }

        private void ExportRcon_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(DataContext is MainWindowViewModel viewModel))
                {
                    return;
                }

                var toExport =
                    new List<RendezvousConnection>(RendezvousConnectionsList.SelectedItems.Cast<RendezvousConnection>());

                // Each selected connection gets its own exporter and its own save dialog, with its
                // name as the default file name.
                foreach (var rendezvousConnection in toExport)
                {
                    using (var exporter = new Exporter())
                    {
                        Logging.Info(ReSI_Resources.Properties.Resources.Exporting);
                        // The handler is attached before Export runs, so a passphrase can be asked
                        // for during the export.
                        exporter.PasswordNeeded += ExporterOnPasswordNeeded;

                        SaveFileDialog dlg = new SaveFileDialog()
                        {
                            FileName = rendezvousConnection.Name, // Default file name
                            DefaultExt = ".resi", // Default file extension
                            Filter =
                                "ReSI config (.resi)|*.resi|XML files (.xml)|*.xml|All files (*.*)|*.*"
                        }; // Filter files by extension


                        bool? result = dlg.ShowDialog(Application.Current.MainWindow);

                        if (result != true)
                        {
                            // Cancelling any save dialog leaves the whole method and skips the
                            // remaining selected connections; the using block still disposes the
                            // exporter.
                            return;
                        }

                        // The view model's known-hosts file is exported along with the connection,
                        // and the completion message is logged only when Export reports success.
                        if (exporter.Export(dlg.FileName, rendezvousConnection, viewModel.KnownHostsFile))
                        {
                            Logging.Info(ReSI_Resources.Properties.Resources.ExportingDone);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        /// <summary>
        /// Fills in the export passphrase from a modal credentials dialog owned by this control's
        /// window.
        /// </summary>
        private void ExporterOnPasswordNeeded(object sender, PasswordNeededEventArgs e)
        {
            AskCredentialsViewModel viewModel = new AskCredentialsViewModel
            {
                Title = ReSI_Resources.Properties.Resources.Password,
                Text = ReSI_Resources.Properties.Resources.PasswordForExport,
                AllowEmpty = false,
                EnableCancel = true
            };
            AskCredentialView view = new AskCredentialView
                {
                    Owner = Window.GetWindow(this),
                    DataContext = viewModel
                };

            bool? result = view.ShowDialog();
            // Only an explicit false cancels the export; any other result hands the entered
            // password on as the passphrase.
            if (result == false)
            {
                e.Cancel = true;
                return;
            }

            e.Passphrase = viewModel.Password;
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            //Show ImportFileDialog
            OpenFileDialog dlg = new OpenFileDialog()
            {
                DefaultExt = ".resi",
                Filter =
                                "ReSI config (.resi)|*.resi|XML files (.xml)|*.xml|All files (*.*)|*.*"
            };

            // The file is chosen before the DataContext and host window are checked, so if either
            // check fails, the chosen file is silently ignored.
            bool? result = dlg.ShowDialog(Application.Current.MainWindow);
            if (result != true)
            {
                return;
            }

            if (!(DataContext is MainWindowViewModel viewModel))
            {
                return;
            }

            // Importing needs the MainWindow that hosts this control; in any other window nothing
            // happens.
            if (!(Window.GetWindow(this) is MainWindow mainWindow))
            {
                return;
            }

            mainWindow.Import(viewModel, dlg.FileName);
        }

        #endregion

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is MainWindowViewModel viewModel))
            {
                return;
            }
            // If the view model raises PropertyChanged for Filter, the handler above installs a
            // predicate with the empty text.
            viewModel.Filter = string.Empty;
        }

        private void ListViewItem_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return opens the item; Handled stops the key from routing further.
            if (e.Key != Key.Return)
                return;

            e.Handled = true;
            HandleDoubleClick(sender, null);
        }

        /// <summary>
        /// Runs for the Open command with the list as sender.
        /// </summary>
        private void OpenRcon_Click(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Synthesizes left-button args, because subscribers to ElementDoubleClick receive
            // MouseButtonEventArgs from real double clicks as well. The sender is the list, so the
            // selected connection is handed on, which the main window opens.
            HandleDoubleClick(((ListView)sender).SelectedItem,
                new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Left));
        }

        private void RendezvousConnectionsList_OnDrop(object sender, DragEventArgs e)
        {
            // Anything other than dropped files is ignored.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            if (!(DataContext is MainWindowViewModel viewModel))
            {
                return;
            }

            if (!(Window.GetWindow(this) is MainWindow window))
            {
                return;
            }

            try
            {
                if (!(e.Data.GetData(DataFormats.FileDrop) is string[] paths))
                {
                    return;
                }

                // Each dropped path is imported in order; an exception stops the remaining paths
                // and is logged.
                foreach (string path in paths)
                {
                    window.Import(viewModel, path);
                }
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }
    }
}
