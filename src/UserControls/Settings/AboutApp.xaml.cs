/*
 * Code-behind for an About panel whose markup binds to the control itself. Each link button
 * carries its target in its Tag, and a click passes that target to Process.Start; any failure to
 * start it is logged and not rethrown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.UserControls;
using ReSI.Views;
using TaskDialogInterop;

namespace ReSI.UserControls.Settings
{
    /// <summary>
    /// Interaction logic for AboutApp.xaml
    /// </summary>
    public partial class AboutApp
    {
        public AboutApp()
        {
            InitializeComponent();

            // Binding to itself lets the XAML reach members of this control without a separate
            // view model.
            DataContext = this;
        }


        private void OpenUrl_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;

            if (button == null)
                return;

            var link = button.Tag.ToString();

            Logging.Debug("Opening Link: "+ link);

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
}
