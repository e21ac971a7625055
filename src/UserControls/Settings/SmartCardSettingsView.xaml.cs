/*
 * Code-behind for smart card settings: choosing a PKCS#11 library, refreshing and exporting keys,
 * and answering card and PIN prompts from the view model. Double-clicking the library box opens a
 * DLL picker. The chosen file is loaded through Pkcs11 to show its description and version, and
 * the path goes into the box only if that load succeeds. On each DataContext change the view
 * subscribes to the SmartCardSettingsViewModel's PIN and wait events. The waiting window is queued
 * on the dispatcher, while the PIN dialog runs synchronously, so its answer is in the event args
 * before the raising code continues.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ReSI.Extensions;
using ReSI.ViewModels;
using ReSI.SSH;
using ReSI.Models;
using ReSI.SSH.Pkcs11;
using ReSI.Views;


namespace ReSI.UserControls.Settings
{
    /// <summary>
    /// Interaction logic for SmartCardSettingsView.xaml
    /// </summary>
    public partial class SmartCardSettingsView
    {
        public SmartCardSettingsView()
        {
            InitializeComponent();
        }

        private void Pkcs11ApiDll_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            Logging.Debug("Pkcs11ApiDll_DoubleClick");

            var textBox = sender as TextBox;
            // The Pkcs11ApiInfo block is found by name among this control's descendants to show
            // the library details.
            var textBlock = this.FindChild<TextBlock>("Pkcs11ApiInfo");

            if (textBox == null)
            {
                Logging.Error("ControlIsNull");
                return;
            }

            var openDlg = new OpenFileDialog
            {
                Filter = "DLL files (*.dll)|*.dll",
                InitialDirectory = @"C:\Windows\System32\"
            };

            var result = openDlg.ShowDialog(Application.Current.MainWindow);

            if (result != true) // also true is nullable
                return;

            try
            {
                // Opening the library both checks that it loads and supplies LibraryInfo; the
                // using block disposes it once the text is built.
                using (var pkcs11 = new Pkcs11(openDlg.FileName, true))
                {
                    textBlock.Text = string.Format(ReSI_Resources.Properties.Resources.Pkcs11ApiInfo,
                                                   pkcs11.LibraryInfo.LibraryDescription,
                                                   pkcs11.LibraryInfo.LibraryVersion);
                }


            }
            catch (Exception ex)
            {
                Logging.Error(ReSI_Resources.Properties.Resources.Pkcs11ApiDllNotValid, ex);
                // Returning here leaves the box on its previous path when the chosen DLL cannot be
                // loaded.
                return;
            }

            // Reached only after a successful load, so the box takes only paths that Pkcs11
            // accepted.
            textBox.Text = openDlg.FileName;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = this.DataContext as SmartCardSettingsViewModel;

                if (vm == null)
                    return;

                vm.Refresh();
            }
            catch (Exception ex)
            {
                Logging.Error(ex);
            }
        }

        private void ExportToPem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var control = sender as Control;

                if (control == null)
                    return;

                // The clicked control carries its SmartCardKey in Tag, and anything else is
                // ignored.
                var smartCardKey = control.Tag as SmartCardKey;

                if (smartCardKey == null)
                    return;

                // The suggested name replaces spaces with hyphens and appends the id, so the name
                // "My Key" with id 01 gives "My-Key-01".
                var saveFileDialog = new SaveFileDialog
                {
                    FileName = $"{smartCardKey.Name.Replace(" ", "-")}-{smartCardKey.Id}",
                    DefaultExt = ".txt",
                    Filter = "PEM files (.pem)|*.pem|All files (*.*)|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                var result = saveFileDialog.ShowDialog(Application.Current.MainWindow);

                if (result != true)
                    return;

                // The key's PEM text is written unchanged, and File.WriteAllText replaces any
                // existing file at that path.
                System.IO.File.WriteAllText(saveFileDialog.FileName, smartCardKey.Pem);

                Logging.Info(string.Format(ReSI_Resources.Properties.Resources.SavedFile, saveFileDialog.FileName));
            }
            catch (Exception ex)
            {
                Logging.Error(ex);
            }
        }

        /// <summary>
        /// Hooks the new view model's card and PIN events so this view can show the dialogs they
        /// request.
        /// </summary>
        private void SmartCardSettingsView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = this.DataContext as SmartCardSettingsViewModel;

            if (vm == null)
                return;

            vm.SmartCardPinNeeded += VmOnSmartCardPinNeeded;
            vm.WaitForSmartCard += VmOnWaitForSmartCard;
           
        }

        /// <summary>
        /// Shows a modal waiting window around the raising view model; BeginInvoke queues it on the
        /// UI thread and returns without waiting for it to close.
        /// </summary>
        private void VmOnWaitForSmartCard(object sender, SshWaitForSmartcardEventArgs sshWaitForSmartcardEventArgs)
        {
            var vm = sender as SmartCardSettingsViewModel;
            Logging.Debug("VmOnWaitForSmartCard");

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var wfscVm = new SshWaitForSmartCardViewModel(vm, true);
                var wfscView = new SshWaitForSmartCardWindow
                {
                    Owner = Window.GetWindow(this),
                    DataContext = wfscVm
                };

                wfscView.ShowDialog();

            }));
        }

        /// <summary>
        /// Asks for the card PIN and reports the outcome through Cancel or Passphrase on the shared
        /// args.
        /// </summary>
        private void VmOnSmartCardPinNeeded(object sender, SshCredentialsEventArgs e)
        {
            var viewModel = new AskCredentialsViewModel
            {
                Title = ReSI_Resources.Properties.Resources.Password,
                Text = ReSI_Resources.Properties.Resources.SmartCardPinNoRole,
                EnableCancel = true
            };

            // Unlike the BeginInvoke above, Invoke blocks until the dialog closes, so the args are
            // filled in before this handler returns.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var view = new AskCredentialView(this)
                {
                    Owner = Window.GetWindow(this),
                    DataContext = viewModel
                };

                var result = view.ShowDialog();

                // Only an explicit false cancels; a null result falls through and passes the
                // entered password on.
                if (result.HasValue && !result.Value)
                {
                    e.Cancel = true;
                    return;
                }

                e.Passphrase = viewModel.Password;

            }), DispatcherPriority.Normal);

        }


    }
}
