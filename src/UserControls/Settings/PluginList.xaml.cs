/*
 * Code-behind for the plugin list in settings, which handles installing, removing, license links
 * and text filtering. Import and remove each wrap an installer or deinstaller in a
 * PluginInstallerDeinstallerViewModel and show a modal progress window. The work starts only once
 * that window has loaded, and both actions are skipped when the environment is read-only. During
 * import the installer raises PluginUpgrade, which asks the user in a task dialog and sets
 * DoUpgrade on Yes. Filtering follows the PluginsViewModel in DataContext: a Filter change
 * rebuilds the grid's default view filter and selects the first remaining plugin.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.Plugins;
using ReSI.UserControls;
using ReSI.ViewModels;
using ReSI.Views;
using TaskDialogInterop;

namespace ReSI.UserControls.Settings
{
    /// <summary>
    /// Interaction logic for PluginList.xaml
    /// </summary>
    public partial class PluginList
    {
        public PluginList()
        {
            InitializeComponent();
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // In a read-only environment plugins cannot be installed, so the click does nothing.
            if (AppEnvironment.IsReadOnly())
                return;

            var openDlg = new OpenFileDialog()
            {
                DefaultExt = ".zip",
                Filter = "ReSI Plugin (.zip)|*.zip|All files (*.*)|*.*"
            };

            var result = openDlg.ShowDialog(Application.Current.MainWindow);

            // ShowDialog returns bool?, so both a cancelled dialog (false) and no result (null)
            // end here.
            if (result != true) // also true is nullable
                return;

            // Anything thrown while building the installer or showing its window is caught and
            // logged below.
            try
            {
                var installer = new PluginInstaller(openDlg.FileName);
                // Subscribing before Start lets an upgrade prompt reach OnPluginUpgrade during
                // installation.
                installer.PluginUpgrade += OnPluginUpgrade;

                var installervm = new PluginInstallerDeinstallerViewModel(installer);
                var installerview = new PluginInstallerDeinstallerWindow { DataContext = installervm, Owner = Window.GetWindow(this) };

                // Cancelling closes the progress window, which ends the blocking ShowDialog call
                // below.
                installer.InstallCancel += (o, args) => installerview.Close();
                // Starting in Loaded means the window already exists to show progress and to be
                // closed on cancel.
                installerview.Loaded += (o, args) => installer.Start();

                installerview.ShowDialog();
            }
            catch (Exception ex)
            {
                Logging.Error(ex);
            }
        }

        /// <summary>
        /// Asks whether to replace an installed plugin version; the answer travels back through the
        /// shared args, and DoUpgrade is changed only when the first button is picked.
        /// </summary>
        private void OnPluginUpgrade(object sender, PluginUpgradeEventArgs args)
        {
            var options = new TaskDialogOptions
            {
                Title = "Upgrade Plugin " + args.PluginName +"?",
                MainInstruction = string.Format(ReSI_Resources.Properties.Resources.PluginUpgrade, args.PluginName, args.OldVersion, args.NewVersion),
                Owner = Window.GetWindow(this)
            };

            string[] buttonTitles = { ReSI_Resources.Properties.Resources._Yes, ReSI_Resources.Properties.Resources._No };


            // Custom buttons report their index in this array, so 0 is Yes and 1 is No.
            options.CustomButtons = buttonTitles;

            options.MainIcon = VistaTaskDialogIcon.Information;

            var result = TaskDialog.Show(options);

            // Null means no custom button was chosen, and DoUpgrade is then left as it was.
            if (result.CustomButtonResult == null) 
                return;
            
            Logging.Debug("Result: " + result.CustomButtonResult);

            switch (result.CustomButtonResult.Value)
            {
                // Index 0 is Yes; No (1) falls through the switch with no change.
                case 0:
                    args.DoUpgrade = true;
                    break;
            }
         
        }

        private void OpenUrl_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;

            if (button != null)
            {
                // The Tag is bound to License; a plugin without one gets an empty link, which
                // Process.Start refuses with the error logged below.
                var link = Convert.ToString(button.Tag);

                Logging.Debug("Opening License: " + link);

                try
                {
                    Process.Start(link);
                }
                catch (Exception ex)
                {
                    Logging.Error(ex);
                }
            }
        }

        /// <summary>
        /// Queued to the dispatcher so the grid's view is touched on the UI thread, whichever
        /// thread raised the event.
        /// </summary>
        private void viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var vm = this.DataContext as PluginsViewModel;

                // Only Filter changes matter, and DataContext is read when the queued work runs,
                // not when the event was raised.
                if (e.PropertyName != "Filter" || vm == null) return;

                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(PluginsDataGrid.ItemsSource);
                // The filter text is read by reflection under the changed property's name and
                // lowercased once here, so "SSH" becomes "ssh" for every row check.
                var sValue = vm.GetType().GetProperty(e.PropertyName).GetValue(vm, null).ToString().ToLower();
                // Assigning a new predicate makes the view re-evaluate every row.
                view.Filter = w =>
                {
                    try
                    {
                        var properties = new[] {"Name", "Description"};

                        // Rows are matched on the Name and Description properties of each Plugin.
                        return FilterHelper.Filter(w as Plugin, properties, sValue);
                    }
                    catch (Exception ex)
                    {
                        // A row whose check throws is logged and hidden rather than stopping the
                        // filtering.
                        Logging.Error(ex);
                        return false;
                    }

                    
                };

                // Selection moves to the first plugin still visible, or to null when nothing
                // matches.
                vm.SelectedPlugin = view.Cast<Plugin>().FirstOrDefault();

            }));
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one, so only
        /// the current one drives filtering.
        /// </summary>
        private void PluginList_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldVm = e.OldValue as PluginsViewModel;
            if (oldVm != null)
                oldVm.PropertyChanged -= viewModel_PropertyChanged;

            var vm = this.DataContext as PluginsViewModel;

            if (vm == null)
                return;

            Logging.Debug("Attaching to Properties");

            // Added on every DataContext change; the previous view model's handler is removed
            // above, so each view model holds at most one.
            vm.PropertyChanged += viewModel_PropertyChanged;
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as PluginsViewModel;

            if (vm == null)
                return;

            // Only the view model is changed here; the grid is refiltered in
            // viewModel_PropertyChanged when the Filter change is reported.
            vm.Filter = String.Empty;
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (AppEnvironment.IsReadOnly())
                return;

            var button = sender as Button;

            if (button == null)
                return;

            // The remove button carries its Plugin in Tag, and any other Tag ends the click.
            var plugin = button.Tag as Plugin;

            if (plugin == null)
                return;

            var dialogOptions = new TaskDialogOptions
            {
                Title = ReSI_Resources.Properties.Resources.AskReallyRemove,
                MainInstruction = String.Format(ReSI_Resources.Properties.Resources.ReallyRemove, ReSI_Resources.Properties.Resources.Plugin, plugin.Name),
                Owner = Window.GetWindow(this)
            };

            string[] buttonTitles = { ReSI_Resources.Properties.Resources._Yes, ReSI_Resources.Properties.Resources._No };


            dialogOptions.CustomButtons = buttonTitles;

            dialogOptions.MainIcon = VistaTaskDialogIcon.Information;


            var result = TaskDialog.Show(dialogOptions);

            // Any choice other than the first (Yes) button, including no button at all, cancels
            // the removal.
            if (result.CustomButtonResult == null || result.CustomButtonResult.Value != 0) 
                return;

            var deinstaller = new PluginDeinstaller(plugin);
            try
            {
                var deinstallervm = new PluginInstallerDeinstallerViewModel(deinstaller);
                var deinstallerview = new PluginInstallerDeinstallerWindow{ DataContext = deinstallervm, Owner = Window.GetWindow(this) };

                // The status text is set and removal started only after the window has loaded, so
                // progress shows while ShowDialog blocks.
                deinstallerview.Loaded += (a,b) =>
                {
                    deinstallervm.Text = ReSI_Resources.Properties.Resources.Deinstalling;

                    deinstaller.Start();
                };


                deinstallerview.ShowDialog();

            }
            catch (Exception ex)
            {
                Logging.Error(ex);
            }
        }

    }
}
