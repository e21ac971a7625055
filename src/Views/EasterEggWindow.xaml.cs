/*
 * Plays a video embedded as an application resource, looping it until the window is clicked. The
 * resource is copied into a uniquely named temp file because the media element is given a file
 * URI, and the file is deleted again when the player unloads. Any failure while loading is logged
 * and closes the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ReSI.Extensions;
using ReSI.Models;
using Application = System.Windows.Application;

namespace ReSI.Views
{
    public partial class EasterEggWindow
    {
        private string _tmpfile;

        public EasterEggWindow()
        {
            InitializeComponent();
        }

        private void MyGif_OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var stream = Application.GetResourceStream(new Uri("pack://application:,,," + App.Component + "Images/easteregg.mp4"));
                var mem = new MemoryStream();
                // ReSharper disable once PossibleNullReferenceException
                stream.Stream.CopyTo(mem);

                // A new GUID per load keeps concurrent or earlier copies from clashing.
                _tmpfile = System.IO.Path.GetTempPath() + Guid.NewGuid() + ".mp4";
                File.WriteAllBytes(_tmpfile, mem.ToArray());

                Logging.Debug("Created EasterEgg File: {0}", _tmpfile);

                myGif.Source = new Uri(_tmpfile, UriKind.Absolute);
                myGif.Play();
            }
            catch (Exception ex)
            {
                Logging.Error(ex);
                Close();
            }
        }

        private void myGif_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Restarting at one second rather than zero skips the first second on every repeat.
            myGif.Position = new TimeSpan(0, 0, 1);
            myGif.Play();
        }

        private void MyGif_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Deletion is queued at background priority instead of running inside the unload
            // handler.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!File.Exists(_tmpfile)) return;
                Logging.Debug("Removing EasterEgg File: {0}", _tmpfile);
                File.Delete(_tmpfile);
            }), DispatcherPriority.Background);
        }

        private void MyGif_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
