using System;
using System.IO;
using System.Threading;
using System.Windows;
using ReSI.Models;
using ReSI.ViewModels;
using Renci.SshNet.Common;
using ReSI_Resources.Properties;

namespace ReSI.Plugins
{
    /// <summary>
    /// Removes an installed plugin on a worker thread, doing the list and folder work on the UI
    /// dispatcher, and reports through DeinstallDone and ErrorOccured.
    /// </summary>
    public class PluginDeinstaller : NotifyModel
    {
        #region Events

        // ErrorOccured
        public delegate void ErrorOccuredHandler(object sender, ExceptionEventArgs e);

        public event ErrorOccuredHandler ErrorOccured;

        // DeinstallDone
        public delegate void DeinstallDoneHandler(object sender, EventArgs e);

        public event DeinstallDoneHandler DeinstallDone;

        #endregion

        // ReSharper disable NotAccessedField.Local

        #region Members

        private bool _done;
        private string _name;

        private readonly Plugin _plugin;
        private Thread _workerThread;

        #endregion

        // ReSharper restore NotAccessedField.Local

        #region Properties

        public bool Done
        {
            get { return _done; }
            set
            {
                // Setting Done to true raises DeinstallDone on every such assignment, so it is set
                // once: by a failure before ErrorOccured, else at the end of the removal.
                Set(ref _done, value, true);
                if (_done)
                {
                    RaiseDeinstallDone(new EventArgs());
                }
            }
        }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value, true); }
        }

        #endregion

        #region Constructor

        public PluginDeinstaller(Plugin plugin)
        {
            _plugin = plugin;
            // Done already defaults to false, but assigning it routes through Set for change
            // notification; false never raises DeinstallDone.
            Done = false;
            Name = string.Format("{0} {1}", plugin.Name, plugin.Version);
        }

        #endregion

        public void Start()
        {
            // create and start the worker thread

            _workerThread = new Thread(DoDeinstall)
            {
                Name = "Plugin Deinstaller thread"
            };
            _workerThread.Start();
        }

        /// <summary>
        /// The whole removal runs inside a synchronous Invoke, so the worker thread only waits for
        /// the UI thread and then marks Done.
        /// </summary>
        private void DoDeinstall()
        {
            // run on UI thread
            Application.Current.Dispatcher.Invoke((Action) (() =>
            {
                try
                {


                    var viewModel = (Application.Current.MainWindow).DataContext as MainWindowViewModel;
                    if (viewModel == null) return;

                    // first theme remove theme from settings
                    if (_plugin.PluginType == PluginType.Theme && viewModel.Theme == _plugin.Name)
                    {
                        // A removed theme that is currently active is swapped for the settings
                        // default first, so the window never keeps pointing at a theme that no
                        // longer exists.
                        viewModel.Theme = Properties.Settings.Default.Properties["Theme"].DefaultValue.ToString();
                    }


                    // first remove the old plugin from the list
                    viewModel.Plugins.Remove(_plugin);

                    // check if the plugin folder exists
                    if (Directory.Exists(_plugin.Folder) && IsInsidePluginsFolder(_plugin.Folder))
                    {
                        Logging.Debug("Removing Plugin-Folder: {0}", _plugin.Folder);
                        Directory.Delete(_plugin.Folder, true);
                    }

                    Logging.Info(Resources.DeinstalledPlugin, _plugin.Name);
                    _plugin.IsInstalled = false;
                }
                catch (Exception e)
                {
                    // Done is set first so listeners get DeinstallDone as well as ErrorOccured,
                    // and the error shown last.
                    Done = true;
                    RaiseErrorOccured(e);
                }
            }));




            // set done property last, unless a failure has already set it
            if (!Done) Done = true;
        }

        /// <summary>
        /// Appending one trailing separator stops a sibling such as "PluginsOld" from matching the
        /// prefix "Plugins"; the comparison ignores case.
        /// </summary>
        private static bool IsInsidePluginsFolder(string path)
        {
            var baseFolder = Path.GetFullPath(PluginFolder.PluginsFolder()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        private void RaiseDeinstallDone(EventArgs args)
        {
            var handler = DeinstallDone;
            if (handler != null) handler(this, args);
        }

        private void RaiseErrorOccured(Exception exception)
        {
            var handler = ErrorOccured;
            if (handler != null) handler(this, new ExceptionEventArgs(exception));
        }
    }
}
