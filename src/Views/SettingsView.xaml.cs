/*
 * Code-behind for the settings window: on load it selects the first entry of ReSISettings when
 * nothing is selected, the close button closes the window, and the Search command moves focus to
 * the search box.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReSI.Extensions;
using ReSI.ViewModels;

namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        private void SettingsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as SettingsViewModel;
            if (viewmodel == null)
                return;

            // The Any check leaves the selection null when there are no settings at all.
            if (viewmodel.SelectedSetting == null && viewmodel.ReSISettings.Any())
                viewmodel.SelectedSetting = viewmodel.ReSISettings.FirstOrDefault();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Search_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The box is looked up by name; if none is found the command does nothing.
            var textbox = this.FindChild<TextBox>("SearchTextbox");
            if (textbox != null)
                textbox.Focus();
        }
    }
}
