/*
 * Code-behind for the SSH settings view; it only loads its markup, leaving display and editing to
 * the XAML bindings.
 */
using System.Windows;
using System.Windows.Controls;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.UserControls.Settings
{
    /// <summary>
    /// Interaction logic for SshSettingsView.xaml
    /// </summary>
    public partial class SshSettingsView
    {
        public SshSettingsView()
        {
            InitializeComponent();
        }
    }
}
