/*
 * Installs or upgrades a plugin from a ZIP archive. The constructor checks the archive first: it
 * reads plugin-info.xml from a temporary copy, confirms that the plugin folder and every entry
 * stay inside the plugins folder, and checks that the declared size fits the free space. Start
 * then compares against any installed plugin of the same name and type on the UI thread, asks
 * through PluginUpgrade if the version is higher, and launches a worker running DoInstall or
 * DoUpgrade. Both workers extract through DoExtract, which honours Cancel and closes the ZIP.
 * InstallDone fires whenever Done becomes true.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;
using Ionic.Zip;
using Renci.SshNet.Common;
using ReSI_Resources.Properties;

namespace ReSI.Plugins
{
    public class PluginInstaller : NotifyModel
    {
        #region Events

        // ErrorOccured
        public delegate void ErrorOccuredHandler(object sender, ExceptionEventArgs e);

        public event ErrorOccuredHandler ErrorOccured;

        // InstallDone
        public delegate void InstallDoneHandler(object sender, EventArgs e);

        public event InstallDoneHandler InstallDone;

        // InstallCancel
        public delegate void InstallCancelHandler(object sender, EventArgs e);

        /// <summary>
        /// Raised when Start ends without launching a worker: no main view model, a version that is
        /// not newer, a declined upgrade, or a duplicate theme name.
        /// </summary>
        public event InstallCancelHandler InstallCancel;

        // PluginUpgrade
        public delegate void PluginUpgradeHandler(object sender, PluginUpgradeEventArgs e);

        public event PluginUpgradeHandler PluginUpgrade;

        #endregion

        // ReSharper disable NotAccessedField.Local

        #region Members

        private bool _done;
        private string _name;

        private readonly Plugin _plugin;
        private Thread _workerThread;

        /// <summary>
        /// Set by Cancel and by a failed extraction. It is read by the extract progress handler and
        /// by both workers after extracting.
        /// </summary>
        private bool _cancel;
        /// <summary>
        /// Set in Start once the user accepts replacing an older version. It selects DoUpgrade over
        /// DoInstall.
        /// </summary>
        private bool _upgrade;

        // ReSharper restore NotAccessedField.Local

        #endregion

        #region Properties

        public ZipFile ZipFile { get; private set; }

        public bool Done
        {
            get { return _done; }
            set
            {
                // InstallDone is raised on every assignment of true, not only the first. DoExtract
                // sets it on success, and the catch blocks set it on failure.
                Set(ref _done, value, true);
                if (_done)
                {
                    RaiseInstallDone(new EventArgs());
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

        public PluginInstaller(string zipfile)
        {
            // Each installer gets a fresh GUID folder, so concurrent installers never share the
            // extracted info file. The finally block deletes the folder either way.
            var tempZipfileDirectoryRootPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Name = Path.GetFileName(zipfile);
            Done = false;

            try
            {
                if (!ZipFile.IsZipFile(zipfile))
                    throw new ZipException(string.Format("{0} is not a ZIP file", zipfile));

                // create temp folder for zipfile
                Directory.CreateDirectory(tempZipfileDirectoryRootPath);

                // check zipfile
                Logging.Debug("Checking {0} in temp folder {1}", zipfile, tempZipfileDirectoryRootPath);
                ZipFile = new ZipFile(zipfile);

                // extract meta file
                if (!ZipFile.ContainsEntry(PluginInfoFile.Filename))
                    throw new ZipException("missing Info File in ZIP " + PluginInfoFile.Filename);
                // Only the info file is extracted here. The full archive is extracted later by
                // DoExtract.
                ZipFile[PluginInfoFile.Filename].Extract(tempZipfileDirectoryRootPath);

                // read plugin information from plugin info file
                _plugin = PluginInfoFile.Read(Path.Combine(tempZipfileDirectoryRootPath, PluginInfoFile.Filename));

                // plugin folder and all entries must stay inside the plugins folder
                if (!IsInsideFolder(PluginFolder.PluginsFolder(), _plugin.Folder))
                    throw new ZipException("invalid plugin folder " + _plugin.Folder);
                foreach (var entry in ZipFile)
                {
                    // Each entry name is combined with the plugin folder and resolved. A name such
                    // as "..\x" that would land outside the folder rejects the whole archive.
                    if (!IsInsideFolder(_plugin.Folder, Path.Combine(_plugin.Folder, entry.FileName)))
                        throw new ZipException("invalid entry in ZIP " + entry.FileName);
                }

                // check for plugin folder existance
                if (!Directory.Exists(PluginFolder.PluginsFolder()))
                    Directory.CreateDirectory(PluginFolder.PluginsFolder());

                // check enough space for plugin installation
                ulong availableDiskspace;
                if (!DiskHelper.DriveFreeBytes(PluginFolder.PluginsFolder(), out availableDiskspace))
                    throw new ZipException("unable to get free space for " + PluginFolder.PluginsFolder());
                // Compares the size declared in the info file with the free bytes reported for the
                // plugins folder's drive.
                if (_plugin.Size > availableDiskspace)
                    throw new ZipException("not enough space for plugin in " + PluginFolder.PluginsFolder());
            }
            catch (Exception exception)
            {
                // Done is set first so listeners receive InstallDone and then ErrorOccured before
                // the exception propagates. The ZIP is closed because the caller gets no instance
                // to start.
                Done = true;
                RaiseErrorOccured(exception);
                if (ZipFile != null) ZipFile.Dispose();
                throw new PluginException(exception.Message, exception);
            }
            finally
            {
                // delete tempfolder
                if (Directory.Exists(tempZipfileDirectoryRootPath))
                    Directory.Delete(tempZipfileDirectoryRootPath, true); // recursively
            }
        }

        #endregion

        public void Start()
        {
            // run on UI thread
            Application.Current.Dispatcher.Invoke((Action) (() =>
            {
                var viewModel = (Application.Current.MainWindow).DataContext as MainWindowViewModel;
                if (viewModel == null)
                {
                    RaiseInstallCancel(new EventArgs());
                    return;
                }

                // search for old plugin version
                var oldPlugin = viewModel.Plugins.FirstOrDefault(p => p.Name == _plugin.Name && p.PluginType == _plugin.PluginType);
                // A match needs the same name and the same type, so a theme and a command plugin
                // with one name count as different plugins.
                if (oldPlugin != null)
                {
                    Logging.Debug("Found old Plugin: {0}", oldPlugin.GetPropertiesString());

                    // check if new plugin version is greater old plugin version
                    var compareResult = oldPlugin.Version.CompareTo(_plugin.Version);
                    // CompareTo returns 0 or more when the installed version is equal or newer.
                    // For example, with 1.2 installed, an offered 1.2 or 1.1 stops here, and only
                    // 1.3 or higher continues.
                    if (compareResult >= 0)
                    {
                        Logging.Error(string.Format(ReSI_Resources.Properties.Resources.PluginAlreadyInstalled, _plugin.Name, oldPlugin.Version), true);
                        ZipFile.Dispose();
                        RaiseInstallCancel(new EventArgs());
                        return;
                    }

                    // ask user for upgrade
                    var pluginUpgradeEventArgs = new PluginUpgradeEventArgs
                    {
                        PluginName = _plugin.Name,
                        OldVersion = oldPlugin.Version,
                        NewVersion = _plugin.Version
                    };
                    // Handlers answer synchronously on the UI thread by setting DoUpgrade. With no
                    // handler it stays false and the install is cancelled.
                    RaisePluginUpgrade(pluginUpgradeEventArgs);
                    if (!pluginUpgradeEventArgs.DoUpgrade)
                    {
                        ZipFile.Dispose();
                        RaiseInstallCancel(new EventArgs());
                        return;
                    }

                    _upgrade = true;
                }

                // check if theme plugin with same theme name already exists and do not upgrade
                switch (_plugin.PluginType)
                {
                    case PluginType.Theme:
                        // A theme name that is already listed, without an accepted upgrade, raises
                        // InstallCancel and then throws through Dispatcher.Invoke to the caller of
                        // Start.
                        if (viewModel.Themes.Any(t => t.Name == _plugin.Name) && !_upgrade)
                        {
                            RaiseInstallCancel(new EventArgs());
                            throw new PluginException("Theme Already Exists");
                        }

                        break;
                }

                // create and start the worker thread
                if (_upgrade)
                {
                    _workerThread = new Thread(DoUpgrade)
                    {
                        Name = "ReSI Plugin Upgrade thread"
                    };
                }
                else
                {
                    _workerThread = new Thread(DoInstall)
                    {
                        Name = "ReSI Plugin Installer thread"
                    };
                }
                // Start returns once the worker is launched. Completion is reported through
                // InstallDone or ErrorOccured.
                _workerThread.Start();
            }));
        }

        /// <summary>
        /// Cancel
        /// </summary>
        public void Cancel()
        {
            // Only sets the flag. Extraction stops at its next progress callback, and the workers
            // check the flag after extracting.
            _cancel = true;
        }

        private void DoUpgrade()
        {
            try
            {
                Logging.Debug("DoUpgrade: {0}", _plugin.Name);

                // The old folder is deleted before extracting, so no files from the previous
                // version remain next to the new ones.
                if (Directory.Exists(_plugin.Folder))
                    Directory.Delete(_plugin.Folder, true);

                DoExtract();

                // check if canceled; the old folder is gone, the list keeps the old version
                if (_cancel) return;

                // run on UI thread to change plugin properties
                Application.Current.Dispatcher.Invoke((Action) (() =>
                {
                    var viewModel = (Application.Current.MainWindow).DataContext as MainWindowViewModel;
                    if (viewModel == null) return;

                    // modifiy old plugin
                    var plugin = viewModel.Plugins.First(p => p.Name == _plugin.Name && p.PluginType == _plugin.PluginType);
                    plugin.Version = _plugin.Version;
                    plugin.License = _plugin.License;

                    switch (_plugin.PluginType)
                    {
                        case PluginType.Command:
                            // remove all old commands
                            foreach (var command in plugin.Commands.Where(command => !_plugin.Commands.Any(c => c.Name == command.Name)).ToList())
                            {
                                plugin.Commands.Remove(command);
                            }

                            // update commands
                            foreach (var command in _plugin.Commands)
                            {
                                // New names are added, and existing commands keep their object but
                                // get the new file name and arguments. For example, old {a, b} and
                                // new {b, c} end as b updated, c added and a removed.
                                if (!plugin.Commands.Any(c => c.Name == command.Name)) plugin.Commands.Add(command);
                                else
                                {
                                    var p = plugin.Commands.First(c => c.Name == command.Name);
                                    p.FileName = command.FileName;
                                    p.Arguments = command.Arguments;
                                }
                            }
                            break;

                        case PluginType.Theme:
                            // Replaces the existing theme's resource dictionary with one read from
                            // the new source.
                            plugin.Theme.ResourceDictionary = _plugin.ReadThemeSource();
                            if (viewModel.Theme == _plugin.Name)
                            {
                                viewModel.Theme = _plugin.Name; 
                            }
                            break;
                    }
                }));

            }
            catch (Exception exception)
            {
                // Failures in extraction or in the UI-thread update land here. Done is set first,
                // so InstallDone fires before ErrorOccured.
                Done = true;
                RaiseErrorOccured(exception);
                Logging.Error(exception, true);
            }
        }

        /// <summary>
        /// DoInstall
        /// </summary>
        private void DoInstall()
        {
            try
            {
                Logging.Debug("DoInstall: {0}", _plugin.Name);

                DoExtract();
               
                // check if canceled and rollback
                if (_cancel) return;
                // Install adds the plugin to the list on the UI thread and marks it installed.
                Install(_plugin);
            }
            catch (Exception exception)
            {
                Done = true;
                RaiseErrorOccured(exception);
                Logging.Error(exception, true);
            }
        }

        private void DoExtract()
        {
            // prepare extracting
            ZipFile.ExtractProgress += ((sender, args) =>
            {
                // check for global cancel
                args.Cancel = _cancel;
            });

            // check if the plugin folder already exists
            if (!Directory.Exists(_plugin.Folder))
            {
                Directory.CreateDirectory(_plugin.Folder);
            }
            // extract all into new plugin folder
            try
            {
                // OverwriteSilently replaces files already in the folder without prompting.
                ZipFile.ExtractAll(_plugin.Folder, ExtractExistingFileAction.OverwriteSilently);
            }
            catch (Exception exception)
            {
                Logging.Debug("ZIP Extract All Exception", exception);
                // Setting _cancel makes the finally block remove the partially extracted folder
                // before the exception is rethrown.
                _cancel = true;
                throw;
            }
            finally
            {
                // cancel and delete new plugin folder 
                if (_cancel && Directory.Exists(_plugin.Folder))
                {
                    Directory.Delete(_plugin.Folder, true);
                }
                // close zipfile
                ZipFile.Dispose();
            }
            // Reached when ExtractAll returned without throwing. Done, and with it InstallDone,
            // follows even if _cancel was set and the folder was removed.
            Done = true;
        }

        /// <summary>
        /// PluginFolder also calls this for plugins already on disk. For a theme, the Theme object
        /// is built before the plugin is added to the list.
        /// </summary>
        public static void Install(Plugin plugin)
        {
            // modify the list on UI thread
            Application.Current.Dispatcher.Invoke((Action) (() =>
            {
                Logging.Debug("Installing Plugin: {0}", plugin.Name);

                switch (plugin.PluginType)
                {
                    case PluginType.Theme:
                        plugin.Theme = new Theme(plugin.Name, plugin.ReadThemeSource());
                        break;
                }

                var viewModel = (Application.Current.MainWindow).DataContext as MainWindowViewModel;
                if (viewModel == null) return;
                viewModel.Plugins.Add(plugin);
                Logging.Info(Resources.InstalledPlugin, plugin.Name);
            }));
            // Set after Invoke returns, on the calling thread, even when no main view model was
            // found.
            plugin.IsInstalled = true;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // The trailing separator keeps a sibling such as Plugins2 from matching Plugins.
            // GetFullPath resolves ".." segments before the case-insensitive prefix test.
            var baseFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        private void RaiseInstallDone(EventArgs args)
        {
            // Copying the delegate first means a handler unsubscribing between the null check and
            // the call cannot cause a null invocation.
            var handler = InstallDone;
            if (handler != null) handler(this, args);
        }

        private void RaiseInstallCancel(EventArgs args)
        {
            var handler = InstallCancel;
            if (handler != null) handler(this, args);
        }

        private void RaisePluginUpgrade(PluginUpgradeEventArgs args)
        {
            var handler = PluginUpgrade;
            if (handler != null) handler(this, args);
        }

        private void RaiseErrorOccured(Exception exception)
        {
            var handler = ErrorOccured;
            if (handler != null) handler(this, new ExceptionEventArgs(exception));
        }
    }
}
