/*
 * Code-behind for a waiting window shown while a smart card is searched for, driven by
 * SshWaitForSmartCardViewModel. The constructor dims the main window's DockingManager to half
 * opacity, and Closing restores it to full. When the DataContext is set, the window attaches a
 * close handler to WaitForSmartCardDone. That event comes from the view model's
 * SmartCardSettingsViewModel, or from its SshConnection when that is null, and the handler is kept
 * in a field so Closing can detach it. Cancel only calls CancelSearch; the window closes from the
 * done handler or when the DataContext is no longer the expected type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using Xceed.Wpf.AvalonDock;

namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for SshWaitForSmartCardWindow.xaml
    /// </summary>
    public partial class SshWaitForSmartCardWindow : OwnWindow
    {
        // The done handlers attached below, kept so that closing can detach them again.
        private SmartCardSettingsViewModel.WaitForSmartCardHandler _settingsDone;
        private SshConnection.WaitForSmartCardHandler _connectionDone;

        public SshWaitForSmartCardWindow()
        {
            InitializeComponent();

            // If no DockingManager is found, the dimming is skipped.
            var dockingManager = UIHelper.FindChild<DockingManager>(Application.Current.MainWindow, "DockingManager");
            if (dockingManager != null) dockingManager.Opacity = 0.5d;
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as SshWaitForSmartCardViewModel;
            if (viewmodel != null) viewmodel.CancelSearch();
        }

        void SshWaitForSmartCardWindow_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var viewmodel = DataContext as SshWaitForSmartCardViewModel;
            // A DataContext that is null or of another type closes the window, which also runs the
            // Closing cleanup.
            if (viewmodel == null)
            {
                Close();
                return;
            }
            if (viewmodel.SmartCardSettingsViewModel != null)
            {
                Logging.Debug("SshWaitForSmartCardWindow -> SmartCardSettingsViewModel");
                // The assignment inside += stores the lambda in _settingsDone and subscribes that
                // same instance, so the -= in Closing removes exactly this handler.
                viewmodel.SmartCardSettingsViewModel.WaitForSmartCardDone += _settingsDone = (o, args) =>
                {
                    // If this event is called from the SshConnection, the SslConnection.Dispatcher will be not the MainWindow and the main window can't update the GUI.
                    Logging.Debug("WaitForSmartCard Done");
                    // Invoke blocks the raising thread until Close has run on the UI thread.
                    Application.Current.Dispatcher.Invoke(new Action(Close));
                };
                
            }
            else
            {
                Logging.Debug("SshWaitForSmartCardWindow -> SshConnection");
                // Same pattern for the connection's event. Within one call only one of the two
                // fields is assigned.
                viewmodel.SshConnection.WaitForSmartCardDone += _connectionDone = (o, args) =>
                                                                {
                                                                    // If this event is called from the SshConnection, the SslConnection.Dispatcher will be not the MainWindow and the main window can't update the GUI.
                                                                    Logging.Debug("WaitForSmartCard Done");
                                                                    Application.Current.Dispatcher.Invoke(new Action(Close));
                                                                };
            }
        }

        void SshWaitForSmartCardWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Logging.Debug("SshWaitForSmartCardWindow Closing...");
            var viewmodel = DataContext as SshWaitForSmartCardViewModel;
            // A handler is detached only if its field was set, which tells Closing which of the
            // two sources was subscribed.
            if (viewmodel != null && _settingsDone != null) viewmodel.SmartCardSettingsViewModel.WaitForSmartCardDone -= _settingsDone;
            if (viewmodel != null && _connectionDone != null) viewmodel.SshConnection.WaitForSmartCardDone -= _connectionDone;
            var dockingManager = UIHelper.FindChild<DockingManager>(Application.Current.MainWindow, "DockingManager");
            // Restores the opacity lowered in the constructor.
            if (dockingManager != null) dockingManager.Opacity = 1.0d;
        }
    }
}
