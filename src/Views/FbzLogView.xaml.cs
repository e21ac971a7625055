/*
 * Code-behind for a log viewer whose buttons hand off to the FbzLogViewModel in DataContext; every
 * handler does nothing if DataContext is of another type. Closing the window calls the view
 * model's Close, and saving writes the current log text to a file chosen by the user.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using ReSI_Resources.Properties;
using Microsoft.Win32;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.Views
{

    public partial class FbzLogView
    {

        public FbzLogView()
        {
            InitializeComponent();
        }

        private void Exit_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Refresh_OnClick(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as FbzLogViewModel;
            if (viewmodel == null) return;

            viewmodel.Refresh();
        }
        
        private void FbzLogView_OnClosing(object sender, CancelEventArgs e)
        {
            var viewmodel = DataContext as FbzLogViewModel;
            if (viewmodel == null) return;

            // Called from Closing, so it runs before the window is gone and also when closing via
            // the title bar.
            viewmodel.Close();
        }

        private void Save_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewmodel = DataContext as FbzLogViewModel;
                if (viewmodel == null) return;


                // Proposes "<Name>-Log" with a .txt extension on the desktop, e.g. a Name of
                // "Alpha" gives "Alpha-Log.txt".
                var savefile = new SaveFileDialog
                {
                    FileName = String.Format("{0}-Log", viewmodel.Fbz.Name),
                    DefaultExt = ".txt",
                    Filter = "TXT files (.txt)|*.txt|All files (*.*)|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                var result = savefile.ShowDialog(Application.Current.MainWindow);
                // ShowDialog returns null or false when cancelled, so only an explicit OK writes
                // the file.
                if (result != true) return;

                File.WriteAllText(savefile.FileName, viewmodel.LogData);
                Logging.Info(String.Format(ReSI_Resources.Properties.Resources.SavedFile, savefile.FileName));
            }
            catch (Exception exception)
            {
                Logging.Error(exception);
            }
            
        }
    }
}
