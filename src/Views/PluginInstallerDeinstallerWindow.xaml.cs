/*
 * Code-behind for a window that shows a plugin install or uninstall run held by
 * PluginInstallerDeinstallerViewModel. Closing is refused with a logged error while the run can
 * neither be cancelled nor is done. Otherwise closing goes ahead and calls Cancel on the view
 * model.
 */
using System.ComponentModel;
using System.Windows;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI_Resources.Properties;

namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for PluginInstallerDeinstallerWindow.xaml
    /// </summary>
    public partial class PluginInstallerDeinstallerWindow : OwnWindow
    {
        public PluginInstallerDeinstallerWindow()
        {
            InitializeComponent();
        }

        void PluginInstallerDeinstallerWindow_OnClosing(object sender, CancelEventArgs e)
        {
            PluginInstallerDeinstallerViewModel viewmodel = DataContext as PluginInstallerDeinstallerViewModel;
            if (viewmodel == null) return;

            // Example: CanCancel false and IsDone false keep the window open, while IsDone true
            // lets it close even when CanCancel is false.
            if (!viewmodel.CanCancel && !viewmodel.IsDone)
            {
                Logging.Error(ReSI_Resources.Properties.Resources.CannotCancel);
                e.Cancel = true;
                return;
            }
            // Reached on every allowed close, including after the run has finished.
            viewmodel.Cancel();
        }


        void Close_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
