/*
 * Code-behind for a warning dialog where OK returns DialogResult true and Cancel or Escape return
 * false. CustomData_Click decodes the view model's Base64 CustomData into a temporary file and
 * starts that file as a process. It deletes the file again when the process exits. Only the PDF
 * MIME type is mapped to an extension; any other type is logged and nothing is opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI_Resources.Properties;
using Button=System.Windows.Controls.Button;
using MouseButton=System.Windows.Input.MouseButton;
using MouseEventArgs=System.Windows.Input.MouseEventArgs;
using Orientation=System.Windows.Controls.Orientation;
using Panel=System.Windows.Controls.Panel;

namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for RecordingWarning.xaml
    /// </summary>
    public partial class RecordingWarning : OwnWindow
    {
        public RecordingWarning()
        {
            InitializeComponent();
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }


        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        void RecordingWarning_OnKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key != Key.Escape) return;
            DialogResult = false;
            Close();
        }

        void CustomData_Click(object sender, RoutedEventArgs e)
        {
            RecordingWarningViewModel viewmodel = DataContext as RecordingWarningViewModel;
            // Nothing happens without a RecordingWarningViewModel, or when CustomData is null or
            // empty.
            if (viewmodel == null || String.IsNullOrEmpty(viewmodel.CustomData)) return;

            // The MIME type is lowercased before matching, so "Application/PDF" also selects
            // ".pdf".
            string extension, type = viewmodel.CustomDataMime.ToLower();
            switch (type)
            {
                case "application/pdf":
                    extension = ".pdf";
                    break;
                default:
                    Logging.Error("Unkown Mime Type: " + viewmodel.CustomDataMime);
                    return;
            }

            try
            {
                // A new GUID as the file name gives each opened document its own file in the temp
                // folder, for example "<guid>.pdf".
                string tempfile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
                Logging.Debug("Saving CustomData in {0}", tempfile);
                File.WriteAllBytes(tempfile, Convert.FromBase64String(viewmodel.CustomData));
                // EnableRaisingEvents must be set for the Exited event to be raised at all;
                // without it the temp file would never be deleted.
                var proc = new Process { StartInfo = new ProcessStartInfo(tempfile), EnableRaisingEvents = true };
                // Exited runs on a pool thread, where an exception (e.g. the file still open
                // elsewhere) would end the program, so a failed delete is only logged.
                proc.Exited += (o, args) =>
                {
                    try
                    {
                        if (File.Exists(tempfile))
                        {
                            File.Delete(tempfile);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Error(ex);
                    }
                };
                proc.Start();
            }
            catch (Exception ex)
            {
                // Invalid Base64, write errors and start failures all end here and are only
                // logged.
                Logging.Error(ex);
            }

        }
    }
}
