/*
 * Code-behind for the application settings view; it only loads its markup, leaving behaviour to
 * the XAML and its data context.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.UserControls;
using ReSI.ViewModels;

namespace ReSI.UserControls.Settings
{
    /// <summary>
    /// Interaction logic for AppSettingsView.xaml
    /// </summary>
    public partial class AppSettingsView
    {
        public AppSettingsView()
        {
            InitializeComponent();
        }
    }
}
