/*
 * On load, replaces an SshConnection DataContext with an OperatorViewModel wrapping it, and
 * filters the default view of the service box's FBZ list whenever the view model's Filter changes.
 * Click handlers take the SshConnection or FBZ from the sender's Tag and the FBZ or forwarding
 * from its DataContext, then open windows or send commands. Starting or stopping an FBZ can first
 * ask for a reason and for recording, share and access options in a modal dialog. That dialog is
 * pre-filled from the operator's remembered per-FBZ settings and can save back to them, and those
 * settings are first pruned of FBZs no longer on the service box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using ReSI.Views;

namespace ReSI.UserControls
{
    /// <summary>
    /// Interaction logic for OperatorView.xaml
    /// </summary>
    public partial class OperatorView : UserControl
    {
        public OperatorView()
        {
            InitializeComponent();
        }

        private void OperatorView_Loaded(object sender, RoutedEventArgs e)
        {
            // Works only while DataContext is still the SshConnection. After the swap below, a
            // later Loaded sees the view model, the cast fails and the method returns.
            var sshcon = DataContext as SshConnection;
            Logging.Debug("SSHCON: " + sshcon);
            if (sshcon == null)
                return;

            var vm = new OperatorViewModel(sshcon);

            vm.PropertyChanged += vm_PropertyChanged;

            // Replacing DataContext rebinds the XAML to the view model instead of the raw
            // connection.
            DataContext = vm;
        }

        void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // As in the L2TP view, the filter update is queued to the UI thread.
            Application.Current.Dispatcher.BeginInvoke(
                (Action)(() =>
                {     
                    var vm = DataContext as OperatorViewModel;
                    if (e.PropertyName != "Filter" || vm == null) return;

                    // The default view is shared by every control bound directly to the same Fbzs
                    // collection, so they are filtered too.
                    var collectionView = CollectionViewSource.GetDefaultView(vm.SshConnection.ServiceBox.Fbzs);

                    var value = vm.GetType().GetProperty(e.PropertyName).GetValue(vm, null).ToString();
                    collectionView.Filter = (w) =>
                    {
                        try 
                        {
                            // Paths handed to FilterHelper, including entries that reach into
                            // Fusers and Forwardings.
                            string[] properties = new string[] { "Name", "Description", 
                                "Fusers/Maintainer.Name", "Forwardings/Name,Description,FuserName,FuserDescription"
                            };
                            return FilterHelper.Filter(w as FBZ, properties, value);
                        }
                        catch (Exception ex) 
                        {
                            Logging.Error(ex, true);
                            return false;
                        }
                    };
                }));
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as OperatorViewModel;
            if (vm == null)
                return;

            vm.Filter = string.Empty;
        }

        private void StartStopFbz_Click(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
                return;
            Logging.Debug("StartStopFbz_Click: {0} {1} {2}", sender, control.Tag.GetType(), control.DataContext.GetType());

            var sshcon = control.Tag as SshConnection;
            if (sshcon == null)
                return;

            var fbz = control.DataContext as FBZ;
            if (fbz == null)
                return;

            string reason = "";
            bool record = false;
            bool share = false;
            bool fullAccess = false;

            // A reason is asked whenever history is activated in the settings, for both starting
            // and stopping.
            var asksReason = Properties.Settings.Default.ActivateHistory;
            // Record, share and full-access are asked only when starting, and only if at least one
            // forwarding of the FBZ offers that option.
            var asksRecord = fbz.Forwardings.Any(f => f.Recording == true) && fbz.IsConnected == false;
            var asksShare = fbz.Forwardings.Any(f => String.IsNullOrEmpty(f.Share) == false) && fbz.IsConnected == false;
            var asksFullAccess = fbz.Forwardings.Any(f => f.AccessControlAvailable) && fbz.IsConnected == false;

            //check remembered Connections
            CheckRemembered(sshcon.ParentConnection.Operator.RememberedFbzList, fbz, sshcon);

            //if theres something to ask
            if (asksReason || asksRecord || asksShare || asksFullAccess)
            {
                // The title is the stopping or starting text formatted with the FBZ name, and
                // Connecting tells the dialog which case applies.
                var askReasonVM = new AskReasonViewModel()
                {
                    Title = String.Format(fbz.IsConnected ? ReSI_Resources.Properties.Resources.StoppingFbz : ReSI_Resources.Properties.Resources.StartingFbz, fbz.Name),
                    Connecting = fbz.IsConnected == false,
                    AskReason = asksReason,
                    AskRecord = asksRecord,
                    AskShare = asksShare,
                    AskAccess = asksFullAccess
                };

                //check remembered Option
                var remembered = sshcon.ParentConnection.Operator.RememberedFbzList.FirstOrDefault(r => r.FbzId == fbz.ID && r.RconId == sshcon.ParentConnection.ID);
                // The remembered entry is matched on both FBZ ID and parent connection ID. It
                // seeds only the options that are actually asked this time.
                if (remembered != null)
                {
                    if (asksShare)
                        askReasonVM.Share = remembered.Share; 
                    if (asksRecord)
                        askReasonVM.Record = remembered.Record;
                    if (asksFullAccess)
                        askReasonVM.FullAccess = remembered.FullAccess;
                }

                var askDialog = new AskReasonView() 
                { 
                  Owner = Window.GetWindow(this),
                  DataContext = askReasonVM 
                };
                // ShowDialog blocks until the operator closes the dialog.
                askDialog.ShowDialog();

                // The answers are copied before the result check, but a cancelled dialog returns
                // below without starting or stopping anything.
                reason = askReasonVM.Reason;
                share = askReasonVM.Share;
                record = askReasonVM.Record;
                fullAccess = askReasonVM.FullAccess;

                // A null or false DialogResult, as when the window is simply closed, cancels the
                // whole action.
                if (!askDialog.DialogResult.HasValue || askDialog.DialogResult.Value == false)
                    return;

                // Creates the entry if none exists, then overwrites all three options with the
                // dialog's values, including those of questions not asked this time.
                if (askReasonVM.Remember)
                {
                    if (remembered == null)
                    {
                        remembered = new RememberedFbz();
                        sshcon.ParentConnection.Operator.RememberedFbzList.Add(remembered);
                    }
                    remembered.RconId = sshcon.ParentConnection.ID;
                    remembered.FbzId = fbz.ID;
                    remembered.Share = share;
                    remembered.Record = record;
                    remembered.FullAccess = fullAccess;
                }
            }

            // With nothing to ask, reason stays empty and record, share and fullAccess stay false.
            if (fbz.IsConnected)
                sshcon.StopRendezvousConnection(fbz, reason);
            else sshcon.StartRendezvousConnection(fbz, reason, record, share, fullAccess);
        }

        /// <summary>
        /// maintain the list of remembered FBZ Connections
        /// </summary>
        /// <param name="rememberedFbzList"></param>
        /// <param name="fbz"></param>
        /// <param name="sshcon"></param>
        private void CheckRemembered(System.Collections.ObjectModel.ObservableCollection<RememberedFbz> rememberedFbzList, FBZ fbz, SshConnection sshcon)
        {
            // Drops entries of this parent connection whose FbzId matches no FBZ on the service
            // box. ToList takes a snapshot first, so removing from the collection inside the loop
            // is allowed. Example: entries for IDs 3 and 7, with Fbzs holding only ID 3, leave
            // only the entry for 3.
            foreach (var remFbz in rememberedFbzList.Where(r => r.RconId == sshcon.ParentConnection.ID)
                                                    .Where(r => sshcon.ServiceBox.Fbzs.All(f => f.ID != r.FbzId))
                                                    .ToList())
            {
                Logging.Debug("Removing remembered FBZ Settings: {0}", remFbz.GetPropertiesString());
                rememberedFbzList.Remove(remFbz);
            }
        }

        private void OpenRecordingsBrowser_Click(object sender, RoutedEventArgs e)
        {

            var control = sender as Control;
            if (control == null)
                return;

            var sshcon = control.Tag as SshConnection;
            if (sshcon == null)
                return;

            var fbz = control.DataContext as FBZ;
            if (fbz == null)
                return;

            // Opened modeless with this window as owner, so it stays above it and closes with it.
            new RecordingsBrowserView() { DataContext = new RecordingsBrowserViewModel(sshcon, fbz), Owner = Window.GetWindow(this) }.Show();
        }

        private void ShareIcon_Click(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
                return;

            // Unlike the other handlers, here the FBZ comes from Tag and the connection from the
            // view model.
            var fbz = control.Tag as FBZ;
            if (fbz == null)
                return;

            var vm = DataContext as OperatorViewModel;
            if (vm == null)
                return;

            new FileExchangeHistoryWindow() { DataContext = new FileExchangeHistoryViewModel(vm.SshConnection, fbz), Owner = Window.GetWindow(this) }.Show();

        }

        private void RecordingIcon_Click(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
                return;
            Logging.Debug("RecordingIcon_Click: {0} {1} {2}", sender, control.Tag.GetType(), control.DataContext.GetType());

            var sshcon = control.Tag as SshConnection;
            if (sshcon == null)
                return;

            var fwd = control.DataContext as SshForwarding;
            if (fwd == null)
                return;

            // Opens the forwarding's VNC window over the connection from Tag.
            fwd.StartVncWindow(true, sshcon);
        } 

        private void LoggingButton_Click(object sender, RoutedEventArgs e)
        {

            var control = sender as Control;
            if (control == null)
                return;
            Logging.Debug("LoggingButton_Click: {0} {1} {2}", sender, control.Tag.GetType(), control.DataContext.GetType());

            var sshcon = control.Tag as SshConnection;
            if (sshcon == null)
                return;

            var fbz = control.DataContext as FBZ;
            if (fbz == null)
                return;

            // Opens the FBZ log modeless, owned by this window.
            new FbzLogView() { DataContext = new FbzLogViewModel(sshcon, fbz), Owner = Window.GetWindow(this)}.Show();

        }

        private void AccessControl_Click(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
                return;
            Logging.Debug("AccessControl_Click: {0} {1} {2}", sender, control.Tag.GetType(), control.DataContext.GetType());

            var fbz = control.Tag as FBZ;
            if (fbz == null)
                return;

            var vm = DataContext as OperatorViewModel;
            if (vm == null)
                return;

            var forwarding = control.DataContext as SshForwarding;
            if (forwarding == null)
                return;

            // Opened modally, so this handler waits until the access control window closes.
            new AccessControlWindow() { DataContext = new AccessControlViewModel(fbz, forwarding, vm.SshConnection), Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void AdjustDeadline_Click(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
                return;

            var sshcon = control.Tag as SshConnection;
            if (sshcon == null)
                return;

            var fbz = control.DataContext as FBZ;
            if (fbz == null)
                return;

            // Sends fbzdeadline with the FBZ ID and DeadlineAdjustment multiplied by 60, so an
            // adjustment of 5 is sent as 300.
            SshDownloader downloader = new SshDownloader(sshcon, string.Format("fbzdeadline {0} {1}", fbz.ID, fbz.DeadlineAdjustment * 60));
            // Failures are only logged, and no result is read back.
            downloader.ExceptionOccured += (object s, SshDownloader.DownloadEventArgs args) => { Logging.Error(args.Exception, true); };
            downloader.Download();
        }
    }
}
