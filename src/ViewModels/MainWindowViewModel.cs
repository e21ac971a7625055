/*
 * Holds the main window's configuration graph: rendezvous connections, maintainers, operators and
 * commands, which XmlSerializer reads and writes. It also holds runtime-only state and properties
 * backed by application settings. The constructor loads settings into fields, and each
 * settings-backed setter writes its value back and saves. After loading, AttachToCommandsChanges
 * fills AllCommands from Commands, and ResolveIds then links stored IDs and plugin names to
 * objects. Configured commands only resolve once AllCommands holds them. Plugins feed their
 * commands into AllCommands and their themes into Themes. Selection runs from SelectedDocument to
 * SelectedRendezvousConnection to SelectedSshConnection, and each selected object's ObjectChanged
 * is forwarded to RaiseObjectChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Serialization;
using Microsoft.Win32;
using ReSI.Configurators;
using ReSI.CSV;
using ReSI.Crypto;
using ReSI.L2TP;
using ReSI.Models;
using ReSI.Plugins;
using ReSI.SSH;
using ReSI.SSH.Pkcs11;
using ReSI.Views;
using Logging = ReSI.Models.Logging;

namespace ReSI.ViewModels
{
    /// <summary>
    ///     This ViewModel is for the MainWindow default tab
    ///     That's why this class know everything about
    ///     RendezvousConnections and Documents
    /// </summary>
    public class MainWindowViewModel : NotifyModel
    {
        
        #region fields
        private bool _autoSave;
        private bool _activateHistory;
        private bool _associateFileExtension;
        private string _build;
        /// <summary>
        /// Holds the last plain value given to ClearKey; the ClearKey getter doesn't read it but
        /// decrypts _key on every call.
        /// </summary>
        private string _clearKey;
        private bool _configIsDirty;
        private string _filter;
        private string _iconSet;
        /// <summary>
        /// Encrypted counterpart of _clearKey; Key has no XmlIgnore, so this is the form the config
        /// file stores.
        /// </summary>
        private string _key;
        private LoggingSeverity _loglevel;
        /// <summary>
        /// Typed as object so any document can be selected; only a RendezvousConnectionViewModel
        /// moves the rendezvous selection.
        /// </summary>
        private object _selectedDocument;
        private RendezvousConnection _selectedRendezvousConnection;
        private SshConnection _selectedSshConnection;
        private bool _sshDebug;
        private string _statusText;
        private string _tabtitle;
        private string _theme;
        private Command _liveViewCommand;
        private bool _useOwnVnc;
        private string _title;
        private string _version;        
        private Visibility _visibility;
        private string _mappingInterface;
        /// <summary>
        /// Backs MaximumForwardings, which is serialized with the config rather than stored in the
        /// settings like the fields below it.
        /// </summary>
        private int _maximumForwardings;
        /// <summary>
        /// The fields from here on mirror application settings: the constructor reads them and the
        /// matching setters write them back.
        /// </summary>
        private string _pkcs11ApiDll;
        private Pkcs11Info _pkcs11ApiInfo;
        private bool _showDetails;
        private string _redirectionHost;
        /// <summary>
        /// Null means no redirection port is set; the setter stores null in the settings as it is.
        /// </summary>
        private int? _redirectionPort;
        private string _httpProxy;
        /// <summary>
        /// Kept in the settings as an int and cast back to the enum in the constructor.
        /// </summary>
        private SshProxyTypes _useProxy;
        private string _ldapUsername;
        private int _sshTimeout;
        private int _sshCommandTimeout;
        #endregion

        #region dll imports
        /// <summary>
        /// Called by AssociateFileExtension after it has changed registry keys, so the shell
        /// refreshes its view of them.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
        #endregion

        #region constructor
        /// <summary>
        /// Also used by XmlSerializer, which then adds the saved items to these collections. The
        /// settings are read into the fields, so no setter saves or loads anything here.
        /// </summary>
        public MainWindowViewModel()
        {
            // XmlSerializer adds loaded items to these instances, so the handlers attached here
            // also run for every item read from a config file.
            RendezvousConnections = new ObservableCollection<RendezvousConnection>();
            RendezvousConnections.CollectionChanged += UpdateListEvents<RendezvousConnection>;
            // Runs after UpdateListEvents on each change; while loading, every added connection
            // moves the selection to the last one in the list.
            RendezvousConnections.CollectionChanged += SelectSshConnection;
            Maintainers = new ObservableCollection<Maintainer>();
            Maintainers.CollectionChanged += UpdateListEvents<Maintainer>;
            Operators = new ObservableCollection<Operator>();
            Operators.CollectionChanged += UpdateListEvents<Operator>;
            Commands = new ObservableCollection<Command>();
            Commands.CollectionChanged += UpdateListEvents<Command>;

            // Documents and the collections below are XmlIgnore, so deserialization leaves them as
            // built here.
            Documents = new ObservableCollection<RendezvousConnectionViewModel>();
            Tools = new ObservableCollection<NotifyModel>();
            AllCommands = new ObservableCollection<Command>();
            Plugins = new ObservableCollection<Plugin>();
            // Command and theme plugins added later are merged into AllCommands and Themes through
            // this handler.
            Plugins.CollectionChanged += Plugins_CollectionChanged;
            // The default theme is the settings' default value; without a running Application
            // (for example under tests) nothing is merged, so it gets no dictionary.
            string defaulttheme = Properties.Settings.Default.Properties["Theme"].DefaultValue.ToString();
            // The plugin-removal path falls back to Themes.First(), which is this entry unless it
            // is taken out.
            Themes = new ObservableCollection<Theme>
            {
                new Theme(defaulttheme, Application.Current == null ? null : new ResourceDictionary
                {
                    Source = new Uri(App.Component + "Themes/Theme.xaml", UriKind.RelativeOrAbsolute)
                })
            };
            // Only "Bunt" selects its own dictionary in LoadIconSet; any other name, "Default"
            // included, loads the base icons alone.
            IconSets = new ObservableCollection<string> { "Default", "Bunt" };
            // History is read from CSV before the handler is attached, so this initial fill is not
            // written back.
            HistoryEntries = new ObservableCollection<HistoryEntry>(HistoryCsv.ReadHistoryEntries());
            // From now on every add, remove or move rewrites the whole history file.
            HistoryEntries.CollectionChanged += HistoryEntries_CollectionChanged;
            Terminals = new ObservableCollection<SshTerminal>();
            // Taken once here; the list is not refreshed if network interfaces change later.
            Interfaces = SshMappingInterface.GetNetworkInterfacesDescription();

            // A new config starts with this limit; e.g. 12 forwardings with a limit of 10 start
            // only the autostart ones (SshConnection.Start).
            MaximumForwardings = 10;
            // AutoSave is not serialized, so every instance starts with it on until something
            // turns it off.
            AutoSave = true;
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            Version = version.ToString(3);
            Build = version.Revision.ToString();

            // Pkcs11ApiInfo stays null after this, because only the Pkcs11ApiDll setter opens the
            // library to read its info.
            _pkcs11ApiDll = Properties.Settings.Default.Pkcs11ApiDll;
            _associateFileExtension = Properties.Settings.Default.AssociateFileExtension;
            _sshDebug = Properties.Settings.Default.SshDebug;
            _activateHistory = Properties.Settings.Default.ActivateHistory;
            _useOwnVnc = Properties.Settings.Default.UseOwnVnc;
            _showDetails = Properties.Settings.Default.ShowDetails;
            _mappingInterface = Properties.Settings.Default.MappingInterface;
            _redirectionHost = Properties.Settings.Default.RedirectionHost;
            _redirectionPort = Properties.Settings.Default.RedirectionPort;
            _httpProxy = Properties.Settings.Default.HttpProxy;
            // An int in the settings that is not a defined SshProxyTypes value still casts without
            // error and is kept as that number.
            _useProxy = (SshProxyTypes)Properties.Settings.Default.UseProxy;
            _ldapUsername = Properties.Settings.Default.LdapUsername;
            _sshTimeout = Properties.Settings.Default.SshTimeout;
            _sshCommandTimeout = Properties.Settings.Default.SshCommandTimeout;
        }
        #endregion
        
        #region methods
        
        #region eventhandlers
        /// <summary>
        /// Persists the full list on every change rather than the changed entries, so the file
        /// always matches the collection.
        /// </summary>
        private void HistoryEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CSV.HistoryCsv.WriteHistoryEntries(HistoryEntries.ToList());
        }
        /// <summary>
        /// Selects the last connection still in the list, not the item that changed, so a remove
        /// also moves the selection. An empty list leaves the current selection as it was.
        /// </summary>
        private void SelectSshConnection(object sender, NotifyCollectionChangedEventArgs e)
        {
            
            // Only an ObservableCollection of RendezvousConnection is handled; other senders are
            // ignored.
            ObservableCollection<RendezvousConnection> rcon = sender as ObservableCollection<RendezvousConnection>;
            if(rcon==null)
                return;
            RendezvousConnection selectedRendezvousConnection = rcon.LastOrDefault();
            if (selectedRendezvousConnection == null)
                return;
            SelectedRendezvousConnection = selectedRendezvousConnection;

            // The setter above already picks the first SSH connection, so this assignment gives
            // the same result when the list is not empty.
            if (selectedRendezvousConnection.SshConnections.Any())
                SelectedSshConnection = selectedRendezvousConnection.SshConnections.FirstOrDefault();
        }
        #endregion        

        #region Resolve IDs
        /// <summary>
        /// Call once, after Commands is loaded. A second call would add each command to AllCommands
        /// again and attach a second handler. The lambda cannot be detached.
        /// </summary>
        public void AttachToCommandsChanges()
        {
            Logging.Debug("AttachToCommandsChanges");
            //initial fill
            foreach (Command command in Commands)
            {
                // AllCommands may already hold plugin commands; configured commands are added
                // after them.
                AllCommands.Add(command);
            }
            //handle changes
            Commands.CollectionChanged += (sender, args) => AddRemoveCommand(args);
        }
        /// <summary>
        /// Returns the smallest non-negative ID not in use, so gaps are reused: with IDs 0, 1 and 3
        /// taken it returns 2. Each step scans the whole list.
        /// </summary>
        public int GetFreeMaintainerId()
        {
            int i = 0;
            while (Maintainers.Any(m => m.ID == i))
                i++;
            return i;
        }
        /// <summary>
        /// Same search as GetFreeMaintainerId over Operators; maintainer and operator IDs are
        /// counted separately.
        /// </summary>
        public int GetFreeOperatorId()
        {
            int i = 0;
            while (Operators.Any(m => m.ID == i))
                i++;
            return i;
        }
        /// <summary>
        /// Smallest unused ID among configured commands only; plugin commands in AllCommands are
        /// not checked.
        /// </summary>
        public int GetFreeCommandId()
        {
            int i = 0;
            while (Commands.Any(c => c.ID == i))
                i++;
            return i;
        }
        /// <summary>
        /// Always appends a suffix starting at -0. If "Admin-0" is taken, "Admin" yields "Admin-1".
        /// Maintainers and operators share one name space, so a name used by either counts as
        /// taken.
        /// </summary>
        public string GetFreeRoleName(string name)
        {
            int postfix = 0;
            string modname = string.Format("{0}-{1}", name, postfix);
            while (Maintainers.Any(m => m.Name == modname) ||
                   Operators.Any(o => o.Name == modname))
            {
                postfix++;
                modname = string.Format("{0}-{1}", name, postfix);

            }
            return modname;
        }
        /// <summary>
        /// Smallest non-negative ID no loaded rendezvous connection uses; e.g. 0, 2 taken gives 1.
        /// </summary>
        public int GetFreeRendezvousId()
        {
            int i = 0;
            while (RendezvousConnections.Any(r => r.ID == i))
                i++;
            return i;
        }
        /// <summary>
        /// Also avoids IDs in rcons, a batch not yet added to RendezvousConnections. With 0 and 1
        /// loaded and 2 in the batch it returns 3, so every item in a batch can get a distinct ID.
        /// </summary>
        public int GetFreeRendezvousId(List<RendezvousConnection> rcons)
        {
            int i = 0;
            while (RendezvousConnections.Any(r => r.ID == i) || rcons.Any(r => r.ID == i))
                i++;
            return i;
        }
        /// <summary>
        /// Like GetFreeRoleName but checks only rendezvous names; the result always ends in -N,
        /// e.g. "Plant-0".
        /// </summary>
        public string GetFreeRendezvousName(string name)
        {
            int postfix = 0;
            string modname = string.Format("{0}-{1}", name, postfix);
            while (RendezvousConnections.Any(r => r.Name == modname))
            {
                postfix++;
                modname = string.Format("{0}-{1}", name, postfix);

            }
            return modname;
        }

        /// <summary>
        /// In USB mode the executable's folder is returned as it is, with no trailing separator.
        /// Otherwise a folder under roaming AppData is used, separate under test, created if
        /// missing; that path ends with a backslash, so callers may append a file name directly.
        /// </summary>
        public static String ReSIFolder()
        {
            if (AppEnvironment.IsUsb())
            {            
                return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                          (AppEnvironment.IsTest() ? @"\ReSI-Test\" : @"\ReSI\");
            
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Returns false only when no config file lies next to the executable and either the app is
        /// read-only, or it is not USB and a password is already saved. A config next to the
        /// executable always forces the prompt.
        /// </summary>
        public static bool AskPassword()
        {
            if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), XmlConfigurator.ConfigfileName)))
                return true;
            if (string.IsNullOrEmpty(Properties.Settings.Default.ConfigPassword) && !AppEnvironment.IsUsb() && !AppEnvironment.IsReadOnly())
                return true; //Save Password
            if (!AppEnvironment.IsReadOnly() && AppEnvironment.IsUsb())
                return true;
            return false;
        }

        /// <summary>
        /// Handles Add and Remove only; Replace, Move and Reset change nothing in AllCommands.
        /// Every call then resolves command references again, so forwardings pointing at a removed
        /// command get a null Command.
        /// </summary>
        private void AddRemoveCommand(NotifyCollectionChangedEventArgs args)
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // NewItems holds more than one item when a range is added; each item is
                    // copied.
                    foreach (Command item in args.NewItems.Cast<Command>())
                    {
                        Logging.Debug("AddRemoveCommand Adding:" + item.Name);
                        AllCommands.Add(item);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Command item in args.OldItems.Cast<Command>())
                    {
                        Logging.Debug("AddRemoveCommand Removing:" + item.Name);
                        AllCommands.Remove(item);
                    }
                    break;
            }
            ResolveCommandIds();
        }

        /// <summary>
        /// Run after deserialization. Setting IconSet and Theme from the settings merges their
        /// resource dictionaries. Each rendezvous connection is then linked to the maintainer and
        /// operator whose ID matches; an unknown ID gives null. Finally command references are
        /// resolved.
        /// </summary>
        public void ResolveIds()
        {
            Logging.Debug("ResolveIds");
            // IconSet comes first: its setter skips reapplying the theme while Theme is empty, and
            // the Theme setter then loads the icons named here.
            IconSet = Properties.Settings.Default.IconSet;
            Theme = Properties.Settings.Default.Theme;
            foreach (RendezvousConnection rendezvousConnection in RendezvousConnections)
            {
                rendezvousConnection.Maintainer =
                    Maintainers.FirstOrDefault(m => m.ID == rendezvousConnection.MaintainerId);
                rendezvousConnection.Operator = Operators.FirstOrDefault(m => m.ID == rendezvousConnection.OperatorId);
            }
            ResolveCommandIds();
            Logging.Debug("ResolveIds done");
        }

        /// <summary>
        /// A non-empty PluginName wins over CommandId. Plugin commands are matched by name and
        /// configured commands by ID, so a plugin command and a configured command with the same ID
        /// never clash. No match sets Command to null.
        /// </summary>
        private void ResolveCommandIds()
        {
            foreach (RendezvousConnection rendezvousConnection in RendezvousConnections)
            {
                foreach (var sshConnection in rendezvousConnection.SshConnections)
                {
                    foreach (var forwarding in sshConnection.Forwardings)
                    {
                        if (!string.IsNullOrEmpty(forwarding.PluginName))
                        {                            
                            forwarding.Command = AllCommands.FirstOrDefault(c => c.IsPlugin && c.Name == forwarding.PluginName);
                                                
                        }
                        else
                        {
                            forwarding.Command = AllCommands.FirstOrDefault(c => !c.IsPlugin && c.ID == forwarding.CommandId);
                        }
                    }
                }

                // L2TP targets follow the same rule as SSH forwardings.
                foreach (var l2tpConnection in rendezvousConnection.L2tpConnections)
                {
                    foreach (var target in l2tpConnection.Targets)
                    {
                        if (!string.IsNullOrEmpty(target.PluginName))
                        {
                            target.Command = AllCommands.FirstOrDefault(c => c.IsPlugin && c.Name == target.PluginName);
                        }
                        else
                        {
                            target.Command = AllCommands.FirstOrDefault(c => !c.IsPlugin && c.ID == target.CommandId);
                        }
                    }
                }
            }
            // If neither setting is set, LiveViewCommand keeps its value. The setter then writes
            // the settings again; a null match clears them and sets UseOwnVnc to true.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.LiveViewCommandPluginName))
            {                
                LiveViewCommand =  AllCommands.FirstOrDefault(c => c.IsPlugin && c.Name == Properties.Settings.Default.LiveViewCommandPluginName);
            }
            else if (Properties.Settings.Default.LiveViewCommandId.HasValue)
            {
                LiveViewCommand =
                    AllCommands.FirstOrDefault(
                        c => !c.IsPlugin && c.ID == Properties.Settings.Default.LiveViewCommandId);
            }
             
        }

        /// <summary>
        /// add the base icon dictionary and the one of the given iconset to the resources dictionary
        /// </summary>
        /// <param name="iconset"></param>
        private void LoadIconSet(string iconset)
        {
            // Both URIs are built before the Application check, so under tests nothing is merged
            // and nothing fails.
            Logging.Debug("Loading IconSet: {0}", iconset);
            var newdict = new Uri(App.Component + "Themes/Icons/Icons.xaml", UriKind.RelativeOrAbsolute);
            if (iconset == "Bunt")
            {
                newdict = new Uri(App.Component + "Themes/Icons/IconsBunt.xaml", UriKind.RelativeOrAbsolute);
            }
            if (Application.Current == null)
                return;
            // The base icons go in first and the chosen set on top, so for keys present in both
            // the later dictionary wins. Each call adds two more merged dictionaries.
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary()
                {
                    Source = new Uri(App.Component + "Themes/Icons/Icons.xaml", UriKind.RelativeOrAbsolute)
                });
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary()
            {
                Source = newdict
            });
        }

        /// <summary>
        /// Changes inside a command plugin's own list take the same path as changes to Commands,
        /// including the new resolve.
        /// </summary>
        private void PluginCommands_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            AddRemoveCommand(args);
        }

        /// <summary>
        /// Command plugins add their commands to AllCommands and theme plugins add their Theme;
        /// other plugin types and other actions change nothing. Adding does not resolve references
        /// again, but removing a command plugin does.
        /// </summary>
        private void Plugins_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Plugin plugin in args.NewItems.Cast<Plugin>())
                    {
                        switch (plugin.PluginType)
                        {
                            case PluginType.Command:
                                foreach (Command command in plugin.Commands)
                                {
                                    AllCommands.Add(command);
                                }

                                // Later changes to a plugin's own command list are mirrored into
                                // AllCommands until the plugin is removed.
                                plugin.Commands.CollectionChanged += PluginCommands_CollectionChanged;
                                break;
                            case PluginType.Theme:
                                this.Themes.Add(plugin.Theme);
                                break;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Plugin plugin in args.OldItems.Cast<Plugin>())
                    {
                        switch (plugin.PluginType)
                        {
                            case PluginType.Command:
                                // Detached first, so the plugin's list stops feeding AllCommands;
                                // references to its commands then resolve to null.
                                plugin.Commands.CollectionChanged -= PluginCommands_CollectionChanged;
                                foreach (Command command in plugin.Commands)
                                {
                                    AllCommands.Remove(command);
                                }
                                ResolveCommandIds();
                                break;
                            case PluginType.Theme:
                                // If the removed theme is the active one, switching to the first
                                // theme first keeps Theme naming an entry that is still listed.
                                if (this.Theme == plugin.Theme.Name)
                                {
                                    Theme = this.Themes.First().Name;
                                }
                                this.Themes.Remove(plugin.Theme);
                                break;
                        }
                    }
                    break;
            }
        }
        #endregion

        #endregion

        #region attributes
       

        #region serialized without xml attribute

        [XmlIgnore]
        public bool AutoSave
        {
            get { return _autoSave; }
            set { Set(ref _autoSave, value); }
        }

        [XmlIgnore]
        
        public string Filter
        {
            get { return _filter; }
            set { Set(ref _filter, value); }
        }

        [XmlIgnore]
        public string Title
        {
            get { return _title; }
            set { Set(ref _title, value); }
        }
        /// <summary>
        /// The rendezvous selection moves only when the value changes and is a
        /// RendezvousConnectionViewModel; selecting another kind of document keeps the previous
        /// connection selected.
        /// </summary>
        [XmlIgnore]
        public object SelectedDocument
        {
            get { return _selectedDocument; }
            set
            {
                if (Set(ref _selectedDocument, value))
                {
                    if (value is RendezvousConnectionViewModel)
                    {
                        SelectedRendezvousConnection = ((RendezvousConnectionViewModel)_selectedDocument).RendezvousConnection;                        
                    }
                }
            }
        }
        /// <summary>
        /// Every assignment, even of the same object, subscribes again and resets
        /// SelectedSshConnection to the first SSH connection, or null if there is none. Assigning
        /// null leaves the SSH selection as it was.
        /// </summary>
        [XmlIgnore]
        public RendezvousConnection SelectedRendezvousConnection
        {
            get { return _selectedRendezvousConnection; }
            set
            {
                Set(ref _selectedRendezvousConnection, value);
                if (_selectedRendezvousConnection != null)
                {
                    // Removing before adding keeps exactly one subscription however often this
                    // runs for the same object.
                    _selectedRendezvousConnection.ObjectChanged -= RaiseObjectChanged;
                    _selectedRendezvousConnection.ObjectChanged += RaiseObjectChanged;
                    SelectedSshConnection = SelectedRendezvousConnection.SshConnections.FirstOrDefault();
                }                                        
            }
        }
        [XmlIgnore]
        public SshConnection SelectedSshConnection
        {
            get { return _selectedSshConnection; }
            set
            {
                Set(ref _selectedSshConnection, value);
                if (_selectedSshConnection != null)
                {
                    _selectedSshConnection.ObjectChanged -= RaiseObjectChanged;
                    _selectedSshConnection.ObjectChanged += RaiseObjectChanged;
                }                    
            }
        }
        [XmlIgnore]
        public string Version
        {
            get { return _version; }
            set { Set(ref _version, value); }
        }
        [XmlIgnore]
        public string Build
        {
            get { return _build; }
            set { Set(ref _build, value); }
        }

        [XmlIgnore]
        public bool ConfigIsDirty
        {
            get { return _configIsDirty; }
            set { Set(ref _configIsDirty, value); }
        }

        /// <summary>
        /// Under test the setter does nothing, so the field keeps its default. Otherwise the level
        /// is applied to logging at once, and the settings are saved only when the stored name
        /// differs.
        /// </summary>
        [XmlIgnore]
        public LoggingSeverity LogLevel
        {
            get { return _loglevel; }
            set
            {
                if(AppEnvironment.IsTest())
                    return;
                Set(ref _loglevel, value);
                Logging.SetLogLevel(_loglevel.ToString());
                if (Properties.Settings.Default.LogLevel != _loglevel.ToString())
                {
                    Properties.Settings.Default.LogLevel = _loglevel.ToString();
                    Properties.Settings.Default.Save();
                }
            }
        }


        /// <summary>
        /// A non-empty path is accepted only after the library opens and its info is read. If that
        /// throws, the error is logged and the path becomes empty, and the empty path is then
        /// stored. An empty or null value skips loading and leaves Pkcs11ApiInfo unchanged.
        /// </summary>
        [XmlIgnore]
        public string Pkcs11ApiDll
        {
            get { return _pkcs11ApiDll; }
            set
            {
                try
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        using (Pkcs11 p11 = new Pkcs11(value, true))
                        {
                            Pkcs11ApiInfo = p11.LibraryInfo;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error(ex, true);
                    value = string.Empty;
                }
                Set(ref _pkcs11ApiDll, value);
                if (Properties.Settings.Default.Pkcs11ApiDll != _pkcs11ApiDll)
                {
                    Properties.Settings.Default.Pkcs11ApiDll = _pkcs11ApiDll;
                    Properties.Settings.Default.Save();
                }
            }
        }

        [XmlIgnore]
        public Pkcs11Info Pkcs11ApiInfo
        {
            get { return _pkcs11ApiInfo; }
            set	 { Set(ref _pkcs11ApiInfo, value); }
        }

        /// <summary>
        /// Serialized form of the key; ClearKey is its plain view.
        /// </summary>
        public string Key
        {
            get { return _key; }
            set { Set(ref _key, value); }
        }

        /// <summary>
        /// The getter decrypts Key on every read, so it follows Key and not _clearKey. The setter
        /// encrypts the plain value into Key. Both use MainWindow.ConfigPassword as it is at the
        /// time of the call.
        /// </summary>
        [XmlIgnore]
        public string ClearKey
        {
            get { return ConfigCrypto.Decrypt(_key, MainWindow.ConfigPassword, false); }
            set
            {
                Set(ref _clearKey, value);
                Key = ConfigCrypto.Encrypt(_clearKey, MainWindow.ConfigPassword);
            }
        }

        [XmlIgnore]
        public string TabTitle
        {
            get { return _tabtitle; }
            set { Set(ref _tabtitle, value); }
        }

        /// <summary>
        /// Without an Application only the name is stored. A name not in Themes, or one without a
        /// dictionary, sets the default name instead, which runs this setter again. Otherwise a
        /// non-default theme merges the default dictionary as a base, then the icons, then itself,
        /// so its own keys win. The name is saved last, and each call adds more merged
        /// dictionaries.
        /// </summary>
        [XmlIgnore]
        public string Theme
        {
            get { return _theme; }
            set
            {
                Set(ref _theme, value);
                Theme t = Themes.FirstOrDefault(t1 => t1.Name == _theme);
                string defaulttheme = Properties.Settings.Default.Properties["Theme"].DefaultValue.ToString();
                if (Application.Current == null)
                    return;
                if (t == null || t.ResourceDictionary == null)
                {
                    Theme = defaulttheme;
                    return;
                }  
                if (_theme != defaulttheme)
                {
                    // The default entry is the one the constructor put at the head of Themes.
                    Theme dt = Themes.First(t1 => t1.Name == defaulttheme);
                    Application.Current.Resources.MergedDictionaries.Add(dt.ResourceDictionary);
                }
                LoadIconSet(IconSet);
                // Added after the icons, so the theme's resources take precedence over icon
                // resources with the same key.
                Application.Current.Resources.MergedDictionaries.Add(t.ResourceDictionary);

                Properties.Settings.Default.Theme = _theme;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Merges the icons, then assigns Theme again so the theme dictionary lands after the new
        /// icons. This is skipped while Theme is empty, as in ResolveIds, where IconSet is set
        /// first. The name is saved in both cases.
        /// </summary>
        [XmlIgnore]
        public string IconSet
        {
            get { return _iconSet; }
            set
            {                
                Set(ref _iconSet, value);
                LoadIconSet(_iconSet);
                if(!string.IsNullOrEmpty(Theme))
                    Theme = Theme;
                Properties.Settings.Default.IconSet = _iconSet;
                Properties.Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public string StatusText
        {
            get { return _statusText; }
            // Setting "Connected" gives "Status: Connected"; assigning the read value back would
            // add a second prefix.
            set { Set(ref _statusText, "Status: " + value); }
        }


        /// <summary>
        /// False in USB mode, where the AssociateFileExtension setter returns without doing
        /// anything.
        /// </summary>
        [XmlIgnore]
        public bool AllowAssociateFileExtension
        {
            get { return !(AppEnvironment.IsUsb()); }
        }

        /// <summary>
        /// In USB mode nothing changes. Otherwise the .resi and ReSI keys under the user's Classes
        /// are deleted first, so false simply removes the association. True registers the icon, the
        /// open command and the extension for the entry assembly. Any exception is logged and the
        /// flag keeps its old value.
        /// </summary>
        [XmlIgnore]
        [Localizable(false)]
        public bool AssociateFileExtension
        {
            get { return _associateFileExtension; }
            set
            {
                try
                {
                    if (AppEnvironment.IsUsb())
                        return;
                    bool refresh = false;
                    using (var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
                    {
                        if (classes != null)
                        {
                            // Case-insensitive because registry key names are not case-sensitive.
                            if (classes.GetSubKeyNames().Contains(@".resi", StringComparer.OrdinalIgnoreCase))
                            {
                                classes.DeleteSubKeyTree(@".resi");
                                refresh = true;
                            }
                            if (classes.GetSubKeyNames().Contains(@"ReSI", StringComparer.OrdinalIgnoreCase))
                            {
                                classes.DeleteSubKeyTree(@"ReSI");
                                refresh = true;
                            }   
                        }
                    }
                    
                    //-------------------- Fileextension ---------------
                    if (value == true)
                    {
                        RegistryKey extensionKey;

                        extensionKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.resi");
                        // If .resi still maps to ReSI at this point, the field is set directly and
                        // the method returns without saving the setting or notifying the shell.
                        if (extensionKey != null && (extensionKey.GetValue(null).ToString() == "ReSI"))
                        {
                            Logging.Debug("Already registered file exentsion");
                            _associateFileExtension = true;
                            return;
                        }
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\ReSI\DefaultIcon", null, Assembly.GetEntryAssembly().Location + ",0");
                        // The shell puts the opened file's path in place of %1; the quotes keep a
                        // path with spaces as one argument.
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\ReSI\shell\open\command", null, Assembly.GetEntryAssembly().Location + " \"%1\"");
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\.resi", null, "ReSI");
                       refresh = true;
                    }

                    Set(ref _associateFileExtension, value);
                    if (refresh)
                    {
                        // The shell is notified only when a key was deleted or written.
                        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
                    }
                    Properties.Settings.Default.AssociateFileExtension = _associateFileExtension;
                    Properties.Settings.Default.Save();
                }
                catch (Exception ex)
                {
                   Logging.Error(ex,true);
                }
            }
        }

        [XmlIgnore]
        public bool SshDebug
        {
            get { return _sshDebug; }
            set
            {
                Set(ref _sshDebug, value);
                Properties.Settings.Default.SshDebug = _sshDebug;
                Properties.Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public bool ActivateHistory
        {
            get { return _activateHistory; }
            set
            {
                Set(ref _activateHistory, value);
                Properties.Settings.Default.ActivateHistory = _activateHistory;
                Properties.Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public Visibility Visibility
        {
            get { return _visibility; }
            set { Set(ref _visibility, value); }
        }

        /// <summary>
        /// A plugin command is stored by name and the stored ID is cleared. A configured command
        /// stores its ID and is watched for ObjectChanged. Null clears both settings and sets
        /// UseOwnVnc to true. A plugin command is not subscribed to.
        /// </summary>
        [XmlIgnore]
        public Command LiveViewCommand
        {
            get { return _liveViewCommand; }
            set
            {
                Set(ref _liveViewCommand, value);
                if (_liveViewCommand != null && _liveViewCommand.IsPlugin)
                {
                    Properties.Settings.Default.LiveViewCommandPluginName = _liveViewCommand.Name;
                    Properties.Settings.Default.LiveViewCommandId = null;
                    Properties.Settings.Default.Save();
                }
                else
                {
                    Properties.Settings.Default.LiveViewCommandPluginName = null;
                    if (_liveViewCommand == null)
                    {
                        Properties.Settings.Default.LiveViewCommandId = null;
                        Properties.Settings.Default.Save();
                        UseOwnVnc = true;
                    }
                    else
                    {
                        _liveViewCommand.ObjectChanged -= RaiseObjectChanged;
                        _liveViewCommand.ObjectChanged += RaiseObjectChanged;
                        Properties.Settings.Default.LiveViewCommandId = _liveViewCommand.ID;
                        Properties.Settings.Default.Save();
                    }
                }
                
            }
        }

        [XmlIgnore]
        public bool UseOwnVnc
        {
            get { return _useOwnVnc; }
            set
            {
                Set(ref _useOwnVnc, value);
                Properties.Settings.Default.UseOwnVnc = _useOwnVnc;
                Properties.Settings.Default.Save();
            }
        }

       

        [XmlIgnore]
        public bool ShowDetails
        {
            get { return _showDetails; }
            set
            {
                Set(ref _showDetails, value);
                Properties.Settings.Default.ShowDetails = _showDetails;
                Properties.Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public bool IsDummy { get; set; }

        [XmlIgnore]
        public string MappingInterface
        {
            get { return _mappingInterface; }
            set
            {
                Set(ref _mappingInterface, value);
                Properties.Settings.Default.MappingInterface = _mappingInterface;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// True while no mapping address is set in SshMappingInterface; computed on every read.
        /// </summary>
        [XmlIgnore]
        public bool MappingInterfaceUnused
        {
            get { return !SshMappingInterface.AnyAddressSet; }
        }

        [XmlIgnore]
        public SshKnownHostsFile KnownHostsFile { get; set; }

        /// <summary>
        /// Has no XmlIgnore, so it travels with the config file and is not stored in the settings.
        /// </summary>
        public int MaximumForwardings
        {
            get { return _maximumForwardings; }
            set { Set(ref _maximumForwardings, value); }
        }

        [XmlIgnore]
        public string RedirectionHost
        {
            get { return _redirectionHost; }
            set
            {
                Set(ref _redirectionHost, value);
                Properties.Settings.Default.RedirectionHost = value;
                Properties.Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public  int? RedirectionPort
        {
            get { return _redirectionPort; }
            set
            {                
                Logging.Debug("RedirectionPort: {0}", value);
                Set(ref _redirectionPort, value);
                // A null port is stored as null, so clearing the field also clears the stored
                // setting.
                Properties.Settings.Default.RedirectionPort = value;
                Properties.Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public string HttpProxy
        {
            get { return _httpProxy; }
            set
            {
                Set(ref _httpProxy, value);
                Properties.Settings.Default.HttpProxy = value;
                Properties.Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public SshProxyTypes UseProxy
        {
            get { return _useProxy; }
            set
            {
                Set(ref _useProxy, value);
                // Stored as its int value; the constructor casts it back.
                Properties.Settings.Default.UseProxy = (int)_useProxy;
                Properties.Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public string LdapUsername
        {
            get { return _ldapUsername; }
            set
            {
                Set(ref _ldapUsername, value);
                Properties.Settings.Default.LdapUsername = _ldapUsername;
                Properties.Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public int SshTimeout
        {
            get { return this._sshTimeout; }
            set
            {
                Set(ref _sshTimeout, value);
                Properties.Settings.Default.SshTimeout = _sshTimeout;
                Properties.Settings.Default.Save();
            }
        }

        [XmlIgnore]
        public int SshCommandTimeout
        {
            get { return this._sshCommandTimeout; }
            set
            {
                Set(ref _sshCommandTimeout, value);
                Properties.Settings.Default.SshCommandTimeout = _sshCommandTimeout;
                Properties.Settings.Default.Save();
            }
        }

        #endregion

        #region normal serialized part

        /// <summary>
        /// Configured rendezvous connections
        /// <remarks>used for serialization</remarks>
        /// </summary>
        public ObservableCollection<RendezvousConnection> RendezvousConnections { get; set; }

        /// <summary>
        /// known maintainers
        /// <remarks>used for serialization</remarks>
        /// </summary>
        public ObservableCollection<Maintainer> Maintainers { get; set; }

        /// <summary>
        /// known operators
        /// <remarks>used for serialization</remarks>
        /// </summary>
        public ObservableCollection<Operator> Operators { get; set; }

        /// <summary>
        /// known commands
        /// <remarks>used for serialization</remarks>
        /// </summary>
        public ObservableCollection<Command> Commands { get; set; }

        #endregion

        #region not serialized attributes 


        /// <summary>
        /// opened rendezvous connections
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<RendezvousConnectionViewModel> Documents { get; set; }

        [XmlIgnore]
        public ObservableCollection<NotifyModel> Tools { get; set; }

        [XmlIgnore]
        public ObservableCollection<Plugin> Plugins { get; set; }

        /// <summary>
        /// Holds the configured commands once AttachToCommandsChanges has run, plus every command
        /// from command plugins. Forwardings, L2TP targets and LiveViewCommand resolve against this
        /// list, not against Commands.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<Command> AllCommands { get; set; }

        /// <summary>
        /// Starts with the default theme from the constructor; theme plugins add and remove the
        /// other entries.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<Theme> Themes { get; set; }

        [XmlIgnore]
        public ObservableCollection<string> IconSets { get; set; }

        [XmlIgnore]
        public ObservableCollection<HistoryEntry> HistoryEntries { get; set; }

        [XmlIgnore]
        public ObservableCollection<SshTerminal> Terminals { get; set; }

        /// <summary>
        /// Filled once in the constructor from SshMappingInterface.
        /// </summary>
        [XmlIgnore]
        public List<string> Interfaces { get; set; }

        /// <summary>
        /// Each read builds a new list of fixed paths; none of them is checked for existence here.
        /// </summary>
        [XmlIgnore]
        public List<string> KnownPkcs11Dll
        {
            get
            {
                return new List<string>
                    {
                        @"C:\Windows\System32\cvP11.dll",
                        @"C:\Windows\System32\cardos11_64.dll",
                        @"C:\Windows\System32\cmP1164.dll",
                        @"C:\Program Files\Gemalto\Classic Client\BIN\gclib.dll",
                        @"C:\Windows\System32\opensc-pkcs11.dll"
                    };
            }
        }
            

       

        #endregion

        #endregion
    }
}
