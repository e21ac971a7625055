/*
 * Runs the application's main window. The constructor sets up the framework check, USB and
 * read-only state, logging, window size and themes, using a dummy view model as a placeholder. The
 * Loaded handler then replaces that placeholder through LoadDataContext, which gets the config
 * password from a prompt, a stored DPAPI blob or a random value. The static ConfigPassword is used
 * by both LoadConfig's decryption check and ChangeConfigPassword's re-encryption. SSH and L2TP
 * events are wired through SetSshEvents and SetL2tpEvents; their handlers show dialogs on the
 * dispatcher and write the answers back into the event arguments. Closing stops live connections,
 * then saves the layout and window size unless the instance is read-only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using ReSI.Config;
using ReSI.Configurators;
using ReSI.Crypto;
using ReSI.Extensions;
using ReSI.L2TP;
using ReSI.Models;
using ReSI.Plugins;
using ReSI.SSH;
using ReSI.UserControls;
using ReSI.ViewModels;
using Renci.SshNet.Common;
using TaskDialogInterop;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock.Layout.Serialization;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using Res = ReSI_Resources.Properties.Resources;

namespace ReSI.Views
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// True only while ShowError has its modal task dialog open, so errors that arrive during
        /// that time are dropped instead of stacking dialogs; the finally block in ShowError resets
        /// it.
        /// </summary>
        private bool _errorIsVisible;

        /// <summary>
        /// Session-wide config password. LoadDataContext sets it from a prompt, from settings or
        /// from a random string. LoadConfig reads it to test-decrypt secrets, and
        /// ChangeConfigPassword replaces it after re-encrypting. The private setter keeps all
        /// writes inside this class.
        /// </summary>
        public static SecureString ConfigPassword { get; private set; }

        #region Con- and De-structors

        /// <summary>
        /// The order matters here: the USB question runs before Logging.Init, so AppEnvironment
        /// already holds the USB and read-only flags when logging is set up. InitializeComponent
        /// must come before the window size and DataContext are assigned.
        /// </summary>
        public MainWindow()
        {

            // This only warns. Whatever button is pressed, startup continues below on the older
            // framework.
            if (!IsNet45OrNewer())
            {
                // This Info call happens before Logging.Init further down has run.
                Logging.Info(Res.OldDotNetVersion);

                var config = new TaskDialogOptions
                {
                    Title = Res.OldDotNetVersion,
                    MainInstruction = Res.UpdateDotNet,
                    Content = Res.UpdateDotNetDetails,
                    AllowDialogCancellation = true,
                    ExpandToFooter = true,
                    CustomButtons = new[] { Res._OK },
                    MainIcon = VistaTaskDialogIcon.Warning,
                };

                TaskDialog.Show(config);
            }

            // AskForUsb may still switch USB mode off again, based on marker files or the user's
            // answer.
            if(AppEnvironment.IsUsb())
            {
                AskForUsb();
            }

            Logging.Init(enableFileLogging: true);

            // Collects every environment variable as an indented "  KEY = value" line and writes
            // them all as a single debug entry.
            var sb = new StringBuilder();
            sb.AppendLine("System-Environment:");
            foreach (DictionaryEntry envVariable in Environment.GetEnvironmentVariables())
            {
                sb.AppendLine(string.Format("  {0} = {1}", envVariable.Key, envVariable.Value));
            }
            Logging.Debug(sb.ToString());

            InitializeComponent();

            // If the saved width or height reaches the work area's size, the window is maximized
            // and both saved dimensions are ignored. Example: a saved width of 1920 on a 1600-wide
            // work area means Maximized.
            if (Properties.Settings.Default.Width >= SystemParameters.WorkArea.Width ||
                Properties.Settings.Default.Height >= SystemParameters.WorkArea.Height)
            {
                Logging.Debug("Workarea shrinked. Setting to Maximized.");
                WindowState = WindowState.Maximized;
            }
            else
            {
                Width = Properties.Settings.Default.Width;
                Height = Properties.Settings.Default.Height;
                WindowState state;
                // An empty or unparseable saved state string falls back to Normal instead of
                // throwing.
                WindowState = Enum.TryParse(Properties.Settings.Default.WindowState, out state) ? state : WindowState.Normal;
                Logging.Debug(string.Format("{0}x{1} ({2})", Width, Height, WindowState));
            }

            // The theme dictionary is merged first and the icon dictionary second. WPF resolves
            // keys through merged dictionaries from last to first, so on a key clash the icons
            // dictionary wins.
            var uri = new Uri(App.Component + "Themes/Theme.xaml", UriKind.RelativeOrAbsolute);

            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = uri });
            var uri2 = new Uri(App.Component + "Themes/Icons/Icons.xaml", UriKind.RelativeOrAbsolute);
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = uri2 });
            // A placeholder until loading finishes. If IsDummy is still true after
            // LoadDataContext, MainWindow_OnLoaded closes the window, OnClosing skips all prompts
            // and ObjectChanged never autosaves.
            DataContext  = new MainWindowViewModel {IsDummy = true};

            
        }

        /// <summary>
        /// Decides USB and read-only mode. Marker files next to the executable answer the question
        /// silently. The read-only marker is checked first, so if both files exist, read-only wins.
        /// Only when neither exists is the three-way dialog shown.
        /// </summary>
        private void AskForUsb()
        {
            //check for file
            string curDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (File.Exists(Path.Combine(curDir, ".usb_read_only")))
            {
                AppEnvironment.SetUSB(true);
                AppEnvironment.SetReadonly(true);
                return;
            }

            if (File.Exists(Path.Combine(curDir, ".usb")))
            {
                AppEnvironment.SetUSB(true);
                AppEnvironment.SetReadonly(false);
                return;
            }

            var opts = new TaskDialogOptions
            {
                Title = Res.USB_Mode,
                MainInstruction = Res.USB_Mode_Question,
                Content = Res.USB_Mode_Explanation,
                AllowDialogCancellation = false,
                ExpandToFooter = true,
                CommandButtons = new[] {Res._Yes, Res._ReadOnly, Res._No},
                MainIcon = VistaTaskDialogIcon.Information,
                VerificationText = Res.SaveSelection
            };

            TaskDialogResult res = TaskDialog.Show(opts);
            // No command button result means the dialog closed without a choice. That falls back
            // to normal, writable mode and never writes a marker file.
            if (!res.CommandButtonResult.HasValue)
            {
                AppEnvironment.SetUSB(false);
                AppEnvironment.SetReadonly(false);
                return;
            }
            
            Logging.Debug("Result: " + res.CommandButtonResult);
            var readOnly = false;
            // The indexes follow the CommandButtons array order: 0 is Yes, 1 is read-only and 2 is
            // No. Any other value leaves the flags untouched.
            switch (res.CommandButtonResult.Value)
            {
                case 0: //yes
                    AppEnvironment.SetUSB(true);
                    AppEnvironment.SetReadonly(false);
                    break;
                case 1: //readonly
                    readOnly = true;
                    AppEnvironment.SetUSB(true);
                    AppEnvironment.SetReadonly(true);
                    break;
                case 2: //no
                    AppEnvironment.SetUSB(false);
                    AppEnvironment.SetReadonly(false);
                    break;
            }

            // The marker is written only when the verification checkbox reports a value and is
            // ticked. For example, choosing read-only with the box ticked creates
            // ".usb_read_only".
            if (res.VerificationChecked.HasValue)
            {
                // Only the two USB answers have a marker; "No" saves none.
                if (res.VerificationChecked.Value && res.CommandButtonResult.Value != 2)
                {
                    //Save as Usbstick
                    var filepath = Path.Combine(curDir, readOnly ? ".usb_read_only" : ".usb");
                    // File.Create returns an open stream. Disposing it at once leaves an empty
                    // marker file and frees the handle before the attributes are changed.
                    File.Create(filepath).Dispose();
                    // Hidden and ReadOnly are ORed onto the file's existing attributes rather than
                    // replacing them.
                    File.SetAttributes(filepath, File.GetAttributes(filepath) | FileAttributes.Hidden | FileAttributes.ReadOnly);
                }
            }
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Subscribes to log entries first, so failures during loading already show as dialogs or
        /// status text. The load itself is queued with BeginInvoke and runs after this Loaded
        /// handler returns, with the window already shown as owner for the password dialog.
        /// </summary>
        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            Logging.EntryAdded += Logging_EntryAdded;

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
                () =>
                {
                    LoadDataContext();
                    Logging.Debug("DataContext: " + DataContext);

                    var viewModel = (DataContext as MainWindowViewModel);
                    // A null or still-dummy context means loading failed or was cancelled. The
                    // tray icon is disposed explicitly, the exit code becomes 1 and the window
                    // closes; OnClosing then returns early because of the dummy.
                    if (viewModel != null && !viewModel.IsDummy)
                    {
                        // The known-hosts file is parsed once per successful start and kept on the
                        // view model.
                        viewModel.KnownHostsFile = new SshKnownHostsFile();
                        viewModel.KnownHostsFile.ParseKnownHostsFile();


                        // A file path stored in the application properties under "ConfigFile" is
                        // imported straight after the config has loaded.
                        var configfile = (Application.Current.Properties["ConfigFile"] as string);
                        if (!string.IsNullOrEmpty(configfile))
                        {
                            Import(viewModel, configfile);
                        }
                    }
                    else
                    {
                        TaskbarIcon.Dispose();
                        Environment.ExitCode = 1;
                        Close();
                    }
                }));
        }

        /// <summary>
        /// Imports a config file into the live view model. The importer raises AlreadyExists and
        /// PasswordNeeded while Import runs, and the dialogs below answer them. Afterwards the
        /// config is saved and handlers are rewired for all connections, including imported ones. A
        /// CryptographicException is reported as a wrong password.
        /// </summary>
        public void Import(MainWindowViewModel viewModel, string configfile)
        {
            if (viewModel == null)
            {
                Logging.Error("ViewModelIsNull", true);
                return;
            }

            var splash = new SplashScreen("../Images/resi_loading.png");
            try
            {
                using (var configReader = new Importer())
                {
                    Logging.Info(Res.Importing, configfile);
                    configReader.AlreadyExists += importer_AlreadyExists;
                    configReader.PasswordNeeded += importer_PasswordNeeded;
                    // The arguments are autoClose false and topMost false, so the splash stays
                    // until the Close in finally.
                    splash.Show(false, false);
                    configReader.Import(configfile, viewModel);

                    // The config is saved right after a successful import. An exception from
                    // Import skips both the save and the rewiring.
                    XmlConfigurator.SaveConfig(viewModel);
                    foreach (SshConnection sshConnection in viewModel.RendezvousConnections.SelectMany(rendezvousConnection => rendezvousConnection.SshConnections))
                    {
                        SetSshEvents(sshConnection);
                    }

                    foreach (L2tpConnection l2tpConnection in viewModel.RendezvousConnections.SelectMany(rendezvousConnection => rendezvousConnection.L2tpConnections))
                    {
                        SetL2tpEvents(l2tpConnection);
                    }
                    Logging.Info(Res.ImportingDone, configfile);
                }
            }
            catch (CryptographicException exception)
            {
                Logging.Error(Res.WrongPassword, exception, true);
            }
            catch (Exception exception)
            {
                Logging.Error(exception, true);
            }
            finally
            {
                // The splash fades out over 500 ms, whether the import succeeded or failed.
                splash.Close(new TimeSpan(0,0,0,0,500));
            }
        }

        /// <summary>
        /// Builds the real view model. It finds the config password, loads the config, restores
        /// docking tabs and, in finally, fills in defaults and wiring. Every path returns through
        /// finally, and finally does its work only when a view model exists. A cancelled prompt
        /// therefore leaves the dummy context, and the Loaded handler closes the window.
        /// </summary>
        private void LoadDataContext()
        {
            var splash = new SplashScreen("../Images/resi_loading.png");

            MainWindowViewModel viewModel = null;
            AskCredentialsViewModel credentials = null;
            try
            {
                // Counts password prompts. The loop below allows three attempts in total.
                var askForPasswordTries = 0;
                if (MainWindowViewModel.AskPassword())
                {
                    Logging.Debug("Asking for Config Password");
                    // True when no config file exists yet in the ReSI folder. The prompt then
                    // demands confirmation and refuses an empty password.
                    var newconfig =
                        !File.Exists(Path.Combine(MainWindowViewModel.ReSIFolder(),
                            XmlConfigurator.ConfigfileName));
                    // Example: a wrong password on the first try makes LoadConfig return null, so
                    // the prompt repeats. If the third try also fails, viewModel stays null and
                    // the check below reports it.
                    while (viewModel == null && askForPasswordTries < 3)
                    {
                        askForPasswordTries++;
                        credentials = AskForPassword(newconfig);
                        // Cancel returns at once. finally sees a null viewModel and only closes
                        // the splash.
                        if (credentials == null)
                        {
                            return;
                        }

                        ConfigPassword = credentials.Password;
                        viewModel = LoadConfig();
                    }
                }
                else if (! string.IsNullOrEmpty(Properties.Settings.Default.ConfigPassword))
                {
                    Logging.Debug("Reading config password from Settings");
                    // This reverses SaveConfigPassword: Base64 text holding UTF-8 bytes protected
                    // with DPAPI for the current Windows user, so only that user profile can
                    // unprotect it.
                    byte[] bytearr = Convert.FromBase64String(Properties.Settings.Default.ConfigPassword);
                    bytearr = ConfigCrypto.DecryptInProtectedData(bytearr, DataProtectionScope.CurrentUser);
                    ConfigPassword = ConfigCrypto.ToSecureString(Encoding.UTF8.GetString(bytearr));
                    viewModel = LoadConfig();
                }
                else
                {
                    // creating new password
                    viewModel = new MainWindowViewModel();
                    ConfigPassword = ConfigCrypto.ToSecureString(RandomString(24));
                }

                // Reached when all three prompts failed or the stored password did not fit.
                if (viewModel == null)
                {
                    Logging.Error(Res.UnableToLoadConfig, true, close: true);
                    return;
                }

                // The splash appears only after the password step, once a view model is known.
                splash.Show(false, false);

                viewModel.ObjectChanged += viewModel_ObjectChanged;
                DataContext = viewModel;
                viewModel.AttachToCommandsChanges();
                PluginFolder.ScanAndImport();
                viewModel.ResolveIds();
                viewModel.SelectedRendezvousConnection = viewModel.RendezvousConnections.FirstOrDefault();
                // The dirty flag is computed straight after loading. If the loaded state already
                // differs from the file, it is written back once and the flag is recomputed.
                viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(DataContext);

                if (viewModel.ConfigIsDirty)
                {
                    XmlConfigurator.SaveConfig(DataContext);
                    viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(DataContext);
                }

                // Deserialize and import previously opened tabs

                string dockconfig = Path.Combine(MainWindowViewModel.ReSIFolder(), "Docking-Config.xml");
                // The layout is restored only if a layout file exists. Both bound sources are
                // cleared first, so deserializing works on the layout alone. The callback fills
                // Documents and Tools, and those are bound again after Deserialize.
                if (File.Exists(dockconfig))
                {
                    Logging.Debug("Loading Dock-Config from " + dockconfig);
                    DockingManager.DocumentsSource = null;
                    DockingManager.AnchorablesSource = null;

                    var serializer = new XmlLayoutSerializer(DockingManager);
                    // Maps each saved ContentId to live content. "RendezvousConnectionList" gets
                    // the main view model itself and "Logging" gets a new LoggingViewModel. Any
                    // other id is matched against connection IDs written with the invariant
                    // culture, so ID 42 matches "42". An unmatched id, such as a connection
                    // deleted since, cancels that pane.
                    serializer.LayoutSerializationCallback += (sender, args) =>
                    {
                        if (args.Model.ContentId == "RendezvousConnectionList")
                        {
                            viewModel.Tools.Add(viewModel);
                            args.Content = viewModel;
                            return;
                        }

                        if (args.Model.ContentId == "Logging")
                        {
                            var loggingViewModel = new LoggingViewModel();
                            args.Content = loggingViewModel;
                            viewModel.Tools.Add(loggingViewModel);
                            return;
                        }

                        Logging.Debug("Content-ID: " + args.Model.ContentId);

                        RendezvousConnection rcon = viewModel.RendezvousConnections.FirstOrDefault(r =>
                        {
                            Logging.Debug("rcon-ID: " + r.ID);
                            return r.ID.ToString(CultureInfo.InvariantCulture) == args.Model.ContentId;
                        });

                        if (rcon == null)
                        {
                            Logging.Debug("rcon is null, cancel dock restore");
                            args.Cancel = true;
                            return;
                        }

                        Logging.Debug("rcon: " + rcon.Name);
                        var connectionViewModel = new RendezvousConnectionViewModel(rcon);
                        args.Content = connectionViewModel;
                        viewModel.Documents.Add(connectionViewModel);
                    };
                    using (var reader = new StreamReader(dockconfig))
                    {
                        serializer.Deserialize(reader);
                    }

                    DockingManager.DocumentsSource = viewModel.Documents;
                    DockingManager.AnchorablesSource = viewModel.Tools;

                    // The logged count adds restored documents and tool panes together.
                    Logging.Debug("Restored " + (viewModel.Documents.Count + viewModel.Tools.Count) + " Docks");
                }
            }
            catch (FileNotFoundException warning)
            {
                Logging.Info(new FileNotFoundException(string.Format("{0} \n{1}", warning.Message, Res.NewConfigGenerated)));

                viewModel = new MainWindowViewModel { ClearKey = Guid.NewGuid().ToString() };
                DataContext = viewModel;
                viewModel.AttachToCommandsChanges();
                PluginFolder.ScanAndImport();
                viewModel.ResolveIds();
                viewModel.SelectedRendezvousConnection = viewModel.RendezvousConnections.FirstOrDefault();
                XmlConfigurator.SaveConfig(DataContext);
                viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(DataContext);
                viewModel.ObjectChanged += viewModel_ObjectChanged;
            }
            catch (Exception e)
            {
                Logging.Error(e, true);
            }
            finally
            {
                // Runs on every exit from the try, including the early returns. All work is
                // guarded by the null check below.
                Logging.Debug("Executing Finally: viewmodel => " + viewModel);

                if (viewModel != null)
                {
                    // Seeds three commands only when the list is empty, each with an id from
                    // GetFreeCommandId. %HOST% and %PORT% stay in the argument strings as
                    // placeholders.
                    if (!viewModel.Commands.Any())
                    {
                        Logging.Debug("Adding default RDP Command");
                        viewModel.Commands.Add(
                            new Command(viewModel.GetFreeCommandId(), "RDP", "mstsc", "/v:%HOST%:%PORT%"));
                        viewModel.Commands.Add(
                            new Command(viewModel.GetFreeCommandId(), "HTTP", "cmd.exe", "/c start http://%HOST%:%PORT%"));
                        viewModel.Commands.Add(
                            new Command(viewModel.GetFreeCommandId(), "HTTPS", "cmd.exe",
                                "/c start https://%HOST%:%PORT%"));
                    }

                    // The sources are bound here only if the layout restore did not bind them,
                    // that is when there was no layout file or it failed before rebinding.
                    if (DockingManager.DocumentsSource == null)
                    {
                        DockingManager.DocumentsSource = viewModel.Documents;
                    }
                    if (DockingManager.AnchorablesSource == null)
                    {
                        DockingManager.AnchorablesSource = viewModel.Tools;
                    }

                    // Makes sure the connection list and log panes exist even if the saved layout
                    // lacked them. The Any checks stop duplicates of what the layout callback
                    // already added.
                    if (!viewModel.Tools.Any(w => w is MainWindowViewModel))
                    {
                        viewModel.Tools.Add(viewModel);
                    }

                    if (!viewModel.Tools.Any(w => w is LoggingViewModel))
                    {
                        viewModel.Tools.Add(new LoggingViewModel());
                    }

                    // This is where the handlers first get attached to every SSH and L2TP
                    // connection of a freshly loaded config.
                    foreach (
                        SshConnection sshConnection in
                            viewModel.RendezvousConnections.SelectMany(
                                rendezvousConnection => rendezvousConnection.SshConnections))
                    {
                        SetSshEvents(sshConnection);
                    }

                    foreach (
                        L2tpConnection l2tpConnection in
                            viewModel.RendezvousConnections.SelectMany(
                                rendezvousConnection => rendezvousConnection.L2tpConnections))
                    {
                        SetL2tpEvents(l2tpConnection);
                    }

                    // With a debugger attached, the stored level is not applied. Otherwise the
                    // setting is parsed case-insensitively, and an unknown value becomes Info.
                    if (!Debugger.IsAttached)
                    {
                        LoggingSeverity severity;
                        viewModel.LogLevel = Enum.TryParse(Properties.Settings.Default.LogLevel,
                            true, out severity)
                            ? severity
                            : LoggingSeverity.Info;

                    }

                    //add config password on success
                    if (credentials != null && credentials.SavePassword)
                    {
                        SaveConfigPassword(credentials.Password);
                    }
                }

                splash.Close(new TimeSpan(0, 0, 0, 0, 500));
            }
        }

        /// <summary>
        /// Loads the XML config. Exceptions from XmlConfigurator.LoadConfig, including a missing
        /// file, sit outside the try and reach LoadDataContext. A clear key equal to the literal
        /// below is replaced by a new GUID. When the clear key is empty, each maintainer and
        /// operator secret is test-decrypted with ConfigPassword; any failure counts as a wrong
        /// password and returns null.
        /// </summary>
        private MainWindowViewModel LoadConfig()
        {
            Logging.Info(Res.Loading);
            MainWindowViewModel viewModel = XmlConfigurator.LoadConfig<MainWindowViewModel>();
            viewModel.StatusText = Res.Ready;

            try
            {
                Logging.Debug("Test-KEY: " + (string.IsNullOrEmpty(viewModel.ClearKey) ? "<empty>" : "<set>"));
                if (viewModel.ClearKey == "ReSI")
                {
                    // renew clearkey
                    Logging.Debug("Updating Config-Key");
                    viewModel.ClearKey = Guid.NewGuid().ToString();
                }

                // The test decryption runs only while ClearKey is empty. A config with a non-empty
                // clear key is accepted here without checking the password.
                if (string.IsNullOrEmpty(viewModel.ClearKey))
                {
                    foreach (Maintainer maintainer in viewModel.Maintainers)
                    {
                        ConfigCrypto.Decrypt(maintainer.L2tpPassphrase.Passphrase, ConfigPassword, true);
                        ConfigCrypto.Decrypt(maintainer.PrivateKey.Key, ConfigPassword, true);
                    }
                    foreach (Operator @operator in viewModel.Operators)
                    {
                        ConfigCrypto.Decrypt(@operator.PrivateKey.Key, ConfigPassword, true);
                    }
                    
                    Logging.Debug("Creating new GUID Key");
                    // After every secret decrypts, a new GUID clear key is assigned, so later
                    // loads skip this check.
                    viewModel.ClearKey = Guid.NewGuid().ToString();
                }
            }
            catch (Exception x)
            {
                Logging.Info(x);
                // Returning null makes the caller's loop prompt again, up to its three tries.
                Logging.Error(Res.WrongPassword, true, close: true);
                return null;
            }


            Logging.Info(Res.ConfigLoaded);
            return viewModel;
        }

        /// <summary>
        /// Shows the config password dialog. For a new config, confirmation is required and an
        /// empty password is refused; an existing config accepts an empty one. The save option is
        /// offered only when not running from USB. Returns null unless the dialog result is exactly
        /// true.
        /// </summary>
        private AskCredentialsViewModel AskForPassword(bool isInitial)
        {
            var viewModel = new AskCredentialsViewModel
            {
                Title = Res.Password,
                Text = Res.PasswordMainConfig,
                AskForSave = !AppEnvironment.IsUsb(),
                HintText = Res.PasswordMainConfigHint,
                RequireConfirmation = isInitial,
                EnableCancel = true,
                AllowEmpty = !isInitial
            };

            var dialogResult = new AskCredentialView { Owner = this, DataContext = viewModel }.ShowDialog();

            if (!dialogResult.HasValue || !dialogResult.Value)
            {
                return null;
            }

            return viewModel;
        }

        /// <summary>
        /// Stores the password for later starts. An empty password is never stored. Otherwise its
        /// UTF-8 bytes are DPAPI-protected for the current user, Base64-encoded into settings and
        /// saved, in the form LoadDataContext reads back.
        /// </summary>
        private void SaveConfigPassword(SecureString password)
        {
            Logging.Debug("Saving config password in Settings");
            if (string.IsNullOrEmpty(ConfigCrypto.ToInsecureString(password)))
                return;

            byte[] bytearr = Encoding.UTF8.GetBytes(ConfigCrypto.ToInsecureString(password));
            bytearr = ConfigCrypto.EncryptInProtectedData(bytearr, DataProtectionScope.CurrentUser);
            Properties.Settings.Default.ConfigPassword = Convert.ToBase64String(bytearr, 0, bytearr.Length);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// An empty setting disables the remove-password command through RemovePw_CanExecute and
        /// makes LoadDataContext skip the stored-password branch.
        /// </summary>
        private void RemoveConfigPassword()
        {
            Logging.Debug("Removing Config Password");
            Properties.Settings.Default.ConfigPassword = "";
            Properties.Settings.Default.Save();
        }

        #endregion

        #region Events
#region SSH
        /// <summary>
        /// BeginInvoke does not wait, so the raising thread continues while the modal smart-card
        /// window is open.
        /// </summary>
        private void SshConnectionOnWaitForSmartCard(object sender, SshWaitForSmartcardEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var viewModel = new SshWaitForSmartCardViewModel(sender as SshConnection, e.IsAuth);
                new SshWaitForSmartCardWindow { Owner = this, DataContext = viewModel }.ShowDialog();
            }));
            
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the raising thread until the dialog closes, so Cancel or
        /// Passphrase are already set on e when the handler returns.
        /// </summary>
        private void SshConnectionOnSmartCardPinNeeded(object sender, SshCredentialsEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                var viewModel = new AskCredentialsViewModel
                {
                    Title = Res.Password,
                    Text = string.Format(Res.SmartCardPin, e.Username, e.SshConnection.Address),
                    EnableCancel = true
                };

                var dialogResult = new AskCredentialView { Owner = this, DataContext = viewModel }.ShowDialog();

                // Only an explicit false result cancels. Any other result hands over the entered
                // PIN.
                if (dialogResult.HasValue && !dialogResult.Value)
                {
                    e.Cancel = true;
                    return;
                }

                e.Passphrase = viewModel.Password;
            }));
        }

        /// <summary>
        /// There is no cancel option. Whatever the password box holds when the dialog closes is
        /// passed back, even if it is empty.
        /// </summary>
        private void sshConnection_PrivateKeyPassphraseNeeded(object sender, SshCredentialsEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                var viewModel = new AskCredentialsViewModel
                {
                    Title = Res.Password,
                    Text = string.Format(Res.PasswordForPrivateKey, e.Username, e.SshConnection.Address)
                };

                new AskCredentialView { Owner = this, DataContext = viewModel }.ShowDialog();
                e.Passphrase = viewModel.Password;
            }));

        }

        /// <summary>
        /// LDAP wording takes priority over YubiKey wording if both flags are set. A server prompt,
        /// when present, is appended to the hint text.
        /// </summary>
        private void sshConnection_LoginPassphraseNeeded(object sender, SshCredentialsEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                var passphraseForLoginRes = Res.PasswordForLogin;
                if (e.IsLdap)
                {
                    passphraseForLoginRes = Res.LdapPasswordForLogin;
                }
                else if (e.IsYubiKey)
                {
                    passphraseForLoginRes = Res.YubiKeyForLogin;
                }

                var viewModel = new AskCredentialsViewModel
                {
                    Title = Res.Password,
                    Text = string.Format(passphraseForLoginRes, e.Username, e.SshConnection.Address)
                };
                if (!string.IsNullOrEmpty(e.Prompt))
                {
                    viewModel.HintText += e.Prompt;
                }
                new AskCredentialView { Owner = this, DataContext = viewModel }.ShowDialog();
                e.Passphrase = viewModel.Password;
            }));

        }

        /// <summary>
        /// The dialog options are built on the calling thread, but the dialog is shown
        /// synchronously on the UI thread. The key appears in the expanded info as "name: Base64".
        /// Only the first button, Yes, sets CanTrust; No or closing the dialog leaves it false.
        /// </summary>
        private void sshConnection_HostKeyVerificationNeeded(object sender, HostKeyEventArgs e)
        {
            var config = new TaskDialogOptions
            {
                Title = Res.NewHostKey,
                MainInstruction = Res.HostKeyTrustable,
                ExpandedInfo = string.Format("{0}: {1}", e.HostKeyName, Convert.ToBase64String(e.HostKey)),
                Owner = this
            };
            config.CustomButtons = new[] { Res._Yes, Res._No };
            config.MainIcon = VistaTaskDialogIcon.Shield;

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                TaskDialogResult res = TaskDialog.Show(config);

                if (res.CustomButtonResult.HasValue)
                {
                    e.CanTrust = (res.CustomButtonResult.Value== 0) ? true : false;
                }
                else
                {
                    e.CanTrust = false;
                }
            }));
        }
#endregion
#region history
        /// <summary>
        /// Records a history entry for each status change when ActivateHistory is on. The handler
        /// exits quietly when no Application or dispatcher exists, for example during shutdown.
        /// Invoke waits for the UI thread to add the entry before the sender continues.
        /// </summary>
        private void ConnectionStatusChanged(object sender, ConnectionStatusEventArgs e)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    var viewModel = (DataContext as MainWindowViewModel);
                    if (viewModel == null)
                        return;
                    if (!viewModel.ActivateHistory)
                    {
                        return;
                    }

                    var location = "";
                    Logging.Debug("ConnectionStatusChanged: "+sender.GetType());
                    if (sender is L2tpConnection)
                    {
                        var l2tpConnection = sender as L2tpConnection;

                        //find the Rendezvousconnection and set Client Con:
                        RendezvousConnection rconn = viewModel.RendezvousConnections.FirstOrDefault(r =>
                        {
                            return r.L2tpConnections.Any(l => l == l2tpConnection);
                        });

                        // Example: a connection in a rendezvous connection named "North" with
                        // address "host1" gives "North host1 (L2TP)". A connection found in no
                        // rendezvous connection shows "unspecified".
                        location = string.Format("{0} {1} ({2})", rconn == null ? "unspecified" : rconn.Name, l2tpConnection.Address, "L2TP");

                    }
                    else if (sender is SshConnection)
                    {
                        SshConnection sshConnection = (sender as SshConnection);

                        //find the Rendezvousconnection and set Client Con:
                        RendezvousConnection rconn = viewModel.RendezvousConnections.FirstOrDefault(r =>
                        {
                            return r.SshConnections.Any(s => s == sshConnection);
                        });
                        
                        location = string.Format("{0} {1} ({2})", rconn == null ? "unspecified" : rconn.Name, sshConnection.Address, "SSH");
                    }
                    else if (sender is FBZ)
                    {
                        FBZ fbz = sender as FBZ;
                        // An FBZ sender records only its name and "(FBZ)". Any other sender type
                        // leaves location empty.
                        location = string.Format("{0} ({1})", fbz.Name, "FBZ");
                    }

                    var historyEntry = new HistoryEntry
                    {
                        StartTime = e.StartTime,
                        EndTime = e.EndTime,
                        Who = e.Role.Name,
                        Why = e.Reason,
                        Where = location
                    };
                    Logging.Debug("ConnectionStatusChanged: " + historyEntry.GetPropertiesString());


                    viewModel.HistoryEntries.Add(historyEntry);

                }
                catch (Exception exception)
                {
                    Logging.Error(exception, true);
                }

            }));
        }
#endregion
        /// <summary>
        /// Shows the reported changes modally and then rewires every connection's handlers.
        /// Connections present after the window closes therefore get them too, and SetSshEvents
        /// clears first, so existing ones are not doubled. The view model is taken from
        /// Application.Current.MainWindow.
        /// </summary>
        private void SshConnectionOnChanged(object sender, Dictionary<object, SshChangeAction> changes)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                new ChangesWindow(changes) { Owner = this }.ShowDialog();

                var viewModel = (Application.Current.MainWindow.DataContext as MainWindowViewModel);
                if (viewModel != null)
                {
                    foreach (
                        SshConnection sshConnection in
                            viewModel.RendezvousConnections.SelectMany(
                                rendezvousConnection => rendezvousConnection.SshConnections))
                    {
                        SetSshEvents(sshConnection);
                    }

                    foreach (
                        L2tpConnection l2tpConnection in
                            viewModel.RendezvousConnections.SelectMany(
                                rendezvousConnection => rendezvousConnection.L2tpConnections))
                    {
                        SetL2tpEvents(l2tpConnection);
                    }
                }
            }));
        }

        /// <summary>
        /// The Localizable(false) attribute marks this method's strings as not to be translated.
        /// </summary>
        [Localizable(false)]
        private void Import_Execute(object sender, RoutedEventArgs e)
        {
            Logging.Debug("Import_Execute");
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                DefaultExt = ".resi",
                Filter =
                    "ReSI config (.resi)|*.resi|XML files (.xml)|*.xml|All files (*.*)|*.*"
            };
            var dialogResult = openFileDialog.ShowDialog(Application.Current.MainWindow);
            // A cancelled dialog returns null, which is not true, so nothing is imported.
            if (dialogResult != true)
            {
                return;
            }
            var viewModel = (DataContext as MainWindowViewModel);
            if (viewModel == null)
                return;
            Import(viewModel, openFileDialog.FileName);
        }

        /// <summary>
        /// Answers the importer's password request. There is no cancel option, so whatever the
        /// dialog holds is handed back as the passphrase.
        /// </summary>
        private void importer_PasswordNeeded(object sender, PasswordNeededEventArgs e)
        {
            var viewModel = new AskCredentialsViewModel
            {
                Title = Res.Password,
                Text = string.Format( Res.PasswordForImport, Path.GetFileName(e.Filename)),
                HintText = Res.PasswordForImportExplanation,
            };

            new AskCredentialView { Owner = this, DataContext = viewModel }.ShowDialog();

            e.Passphrase = viewModel.Password;
        }

        /// <summary>
        /// Resolves a name clash during import. Button 0 sets Rename and button 2 sets DoImport to
        /// false. Button 1 changes neither flag, so the args keep whatever values the importer gave
        /// them. Closing without a button returns before ApplyToAll is read, so the checkbox is
        /// ignored.
        /// </summary>
        private void importer_AlreadyExists(object sender, AlreadyExistsEventArgs args)
        {
            var config = new TaskDialogOptions
            {
                Title = string.Format(Res.AlreadyExists, Res.ResourceManager.GetString(args.What)),
                MainInstruction = string.Format(Res.AlreadyExists, Res.ResourceManager.GetString(args.What)),
                Owner = this,
                Content = string.Format(Res.Rename,args.Who,args.ToWho),
                VerificationText = Res.ApplyToAll
            };
            config.CustomButtons = new[] { 
                Res._Yes, 
                Res._No,
                Res._Do_not_import
            };
            config.MainIcon = VistaTaskDialogIcon.Information;

            TaskDialogResult res = TaskDialog.Show(config);
            if (!res.CustomButtonResult.HasValue)
            {
                return;
            }

            Logging.Debug("Result: " + res.CustomButtonResult);
            switch (res.CustomButtonResult.Value)
            {
                case 0: //rename
                    args.Rename = true;
                    break;
                case 2: //cancel
                    args.DoImport = false;
                    break;
            }

            if (res.VerificationChecked.HasValue)
            {
                args.ApplyToAll = res.VerificationChecked.Value;
            }
        }

        /// <summary>
        /// Autosave path. It runs on the UI thread and saves only when AutoSave is on, the config
        /// is dirty and the context is not the dummy. After saving, the dirty flag is recomputed
        /// and every connection is rewired.
        /// </summary>
        private void viewModel_ObjectChanged(object sender, EventArgs args)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                Logging.Debug("viewModel_ObjectChanged: "+ sender.GetType());
                var viewModel = (DataContext as MainWindowViewModel);
                if (viewModel == null)
                {
                    return;
                }

                if (!viewModel.AutoSave)
                {
                    Logging.Debug("No AutoSave, returning...");
                    return;
                }

                viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(DataContext);

                if (!viewModel.ConfigIsDirty || viewModel.IsDummy)
                {
                    return;
                }
                XmlConfigurator.SaveConfig(DataContext);
                viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(DataContext);

                foreach (
                    SshConnection sshConnection in
                        viewModel.RendezvousConnections.SelectMany(
                            rendezvousConnection => rendezvousConnection.SshConnections))
                {
                    SetSshEvents(sshConnection);
                }

                foreach (
                    L2tpConnection l2tpConnection in
                        viewModel.RendezvousConnections.SelectMany(
                            rendezvousConnection => rendezvousConnection.L2tpConnections))
                {
                    SetL2tpEvents(l2tpConnection);
                }
            }));
        }

        /// <summary>
        /// Routes log entries flagged ShowGui to the UI. Info goes to the status bar without
        /// waiting. A blocking Error uses Invoke, so the logging caller waits until the dialog
        /// closes; a non-blocking one is queued with BeginInvoke. Other severities are ignored.
        /// </summary>
        private void Logging_EntryAdded(object sender, Logging.LoggingEventArgs e)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null)
            {
                return;
            }

            if (!e.ShowGui)
            {
                return;
            }

            if (e.Severity == LoggingSeverity.Info)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        try
                        {
                            var viewModel = (DataContext as MainWindowViewModel);
                            if (viewModel != null)
                                viewModel.StatusText = string.Format("{0}: {1}", "Info", e.Message);
                        }
                        catch (Exception exception)
                        {
                            Logging.Error(exception,false);
                        }
                    }));
            }
            else if (e.Severity == LoggingSeverity.Error)
            {
                Logging.Debug("Error Blocking: "+e.IsBlocking);
                if (e.IsBlocking)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                                                                                                  {
                                                                                                                      ShowError(e);
                                                                                                                  }));
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ShowError(e);
                    }));
                }
            }

        }

        /// <summary>
        /// Shows one error at a time and ignores any that arrive while the dialog is open. When the
        /// window is hidden in the tray, a slide-in balloon appears instead of the dialog. The
        /// finally block clears _errorIsVisible on every path out of the try, including the balloon
        /// return.
        /// </summary>
        private void ShowError(Logging.LoggingEventArgs e)
        {
            if (_errorIsVisible)
                return;

            var config = new TaskDialogOptions
            {
                Title = Res.Error,
                MainInstruction = Res.ErrorOccured,
                Owner = Application.Current.MainWindow
            };

            if (!string.IsNullOrEmpty(e.Message))
            {
                // Content starts out unset, so this gives a leading newline followed by the
                // message.
                config.Content +=
                    string.Format("\n{0}", e.Message);
            }
            if (e.Exception != null)
            {
                config.ExpandedInfo = e.Exception.Message + "\n" + e.Exception.StackTrace;
            }

            config.AllowDialogCancellation = true;
            config.ExpandToFooter = true;
            config.CustomButtons = new[] { Res._OK };
            config.MainIcon = VistaTaskDialogIcon.Error;

            if (Application.Current == null)
                return;
            try
            {
                var viewModel = (DataContext as MainWindowViewModel);
                if (viewModel != null)
                    viewModel.StatusText = string.Format("{0}: {1}", Res.Error, e.Message);

                Logging.Debug("Visibility: "+Visibility);

                if (Visibility != Visibility.Visible)
                {
                    var popUpViewModel = new SysTrayPopUpViewModel
                    {
                        Header = Res.ErrorOccured,
                        Severity = e.Severity,
                        Message = e.Message
                    };
                    var sysTray = new SysTrayPopUp { DataContext = popUpViewModel };
                    sysTray.MouseDoubleClick += (o, args) => Show();
                    // The balloon closes itself after 5000 ms, that is five seconds.
                    // Double-clicking it shows the main window again.
                    TaskbarIcon.ShowCustomBalloon(sysTray, PopupAnimation.Slide, 5000);
                    return;
                }

                _errorIsVisible = true;
                TaskDialog.Show(config);
            }
            catch (Exception exception)
            {
                Logging.Error(exception, false);
            }
            finally
            {
                _errorIsVisible = false;
            }
        }

        private void RemoveConfigPassword_Click(object sender, RoutedEventArgs e)
        {
            Logging.Debug("RemoveConfigPassword_Click");
            RemoveConfigPassword();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Logging.Debug("Exit_Click");
            Close();
        }

        /// <summary>
        /// After a Yes, which is button 0, it clears both remembered FBZ lists of each operator but
        /// only the recording list of each maintainer. The config is not saved here.
        /// </summary>
        private void DeleteRemembered_Click(object sender, RoutedEventArgs e)
        {
            Logging.Debug("DeleteRemembered_Click");
            if (Application.Current == null || Application.Current.Dispatcher == null)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var config = new TaskDialogOptions
                {
                    Title = Res.DeleteRemembered,
                    MainInstruction = Res.AskReallyRemove,
                    Owner = this
                };
                config.CustomButtons = new[] { Res._Yes, Res._No };
                config.MainIcon = VistaTaskDialogIcon.Information;
                TaskDialogResult res = TaskDialog.Show(config);


                if (!res.CustomButtonResult.HasValue || res.CustomButtonResult.Value != 0)
                {
                    return;
                }

                try
                {
                    var viewModel = (DataContext as MainWindowViewModel);
                    if (viewModel == null)
                        return;

                    foreach (Operator @operator in viewModel.Operators)
                    {
                        @operator.RememberedFbzList.Clear();
                        @operator.RememberedRecordingFbzList.Clear();
                    }

                    foreach (Maintainer maintainer in viewModel.Maintainers)
                    {
                        maintainer.RememberedRecordingFbzList.Clear();
                    }

                    Logging.Info(Res.DeleteRememberedDone);
                }
                catch (Exception exception)
                {
                    Logging.Error(exception, true);
                }
            }));
        }

        /// <summary>
        /// Runs the close sequence. A hidden window is shown first, so the prompts below appear
        /// over it. A dummy context closes without prompts. After the user confirms, it stops live
        /// connections, drops unsaved tabs, and saves the layout and window size unless read-only.
        /// On USB it moves the settings file next to the executable. Exceptions are only logged and
        /// do not cancel closing.
        /// </summary>
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            try
            {
                // restore hidden window
                if (Visibility != Visibility.Visible)
                {
                    Show();
                    Activate();
                    Focus();
                }

                MainWindowViewModel viewModel = (DataContext as MainWindowViewModel);

                if (viewModel == null || viewModel.IsDummy)
                {
                    return;
                }

                // Unsaved changes get a Yes/No/Cancel question; otherwise a plain confirmation is
                // asked. In both cases a false answer cancels the close.
                if (viewModel.ConfigIsDirty)
                {
                    if (!AskSaveConfigAndClose())
                    {
                        e.Cancel = true;
                    }
                }
                else if (!AskReallyClose())
                {
                    e.Cancel = true;
                }

                if (e.Cancel)
                {
                    // Abort!
                    return;
                }

                // Remove Eventhandlers
                Logging.EntryAdded -= Logging_EntryAdded;

                // The anonymous pairs only serve the IsConnected filter. The loop visits each
                // connected L2TP connection across all rendezvous connections, and the SSH loop
                // below does the same.
                foreach (var l2tpConnection in viewModel.RendezvousConnections.SelectMany(rendezvousConnection => rendezvousConnection.L2tpConnections, (rendezvousConnection, l2tpConnection) => new { rendezvousConnection, l2tpConnection }).Where(a => a.l2tpConnection.IsConnected).Select(a => a.l2tpConnection))
                {
                    Logging.Debug(string.Format("Stopping L2TP Connection '{0}' on Exit", l2tpConnection.Name));
                    l2tpConnection.Stop();
                }
                foreach (var sshconnection in viewModel.RendezvousConnections.SelectMany(rendezvousConnection => rendezvousConnection.SshConnections, (rendezvousConnection, sshconnection) => new { rendezvousConnection, sshconnection }).Where(a => a.sshconnection.IsConnected).Select(a => a.sshconnection))
                {
                    Logging.Debug(string.Format("Stopping SSH Connection '{0}' on Exit", sshconnection.Address));
                    sshconnection.Stop();
                }

                //Force destroy the tunnel
                SshMappingInterface.Cleanup();


                // Still dirty here means the user discarded changes. Open tabs whose connection ID
                // does not exist in the saved file are removed, so the saved layout never refers
                // to them.
                if (XmlConfigurator.IsConfigDirty(viewModel))
                {
                    // only close tabs which have changes that will dismissed
                    var savedconfig = XmlConfigurator.LoadConfig<MainWindowViewModel>();

                    foreach (RendezvousConnectionViewModel rendezvousConnectionViewModel in viewModel.Documents.Where(rendezvousConnectionViewModel => savedconfig.RendezvousConnections.All(r =>
                        {
                            return r.ID != rendezvousConnectionViewModel.RendezvousConnection.ID;
                        })).ToList()) //.ToList() Iterate over copy of Documents
                    {
                        viewModel.Documents.Remove(rendezvousConnectionViewModel);// make sure not saved tab is not serialized
                    }
                }


                // A read-only instance only deletes the temporary phonebook file. It writes
                // neither the layout nor the window settings.
                if (AppEnvironment.IsReadOnly())
                {
                    var filePath = Path.Combine(Path.GetTempPath(), "ReSI-Phonebook");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                else
                {
                    // Save the Docking Serializer
                    var serializer = new XmlLayoutSerializer(DockingManager);
                    using (var writer = new StreamWriter(Path.Combine
                                                             (
                                                                 MainWindowViewModel.ReSIFolder(),
                                                                 "Docking-Config.xml")
                                                            )
                           )
                    {
                        serializer.Serialize(writer);
                    }

                    Logging.Debug(string.Format("Save Window State: {0}x{1} {2}", Width, Height, WindowState));
                    // Save size of Window
                    Properties.Settings.Default.Width = Width;
                    Properties.Settings.Default.Height = Height;
                    Properties.Settings.Default.WindowState = WindowState.ToString();

                    Properties.Settings.Default.Save();
                }

                // In USB mode, a writable instance copies the per-user settings file next to the
                // executable, overwriting any earlier copy. Then, read-only or not, it recursively
                // deletes the directory above the one holding that file.
                if (AppEnvironment.IsUsb())
                {
                    //copy user.config to local
                    var curDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    var localConfig = Path.Combine(curDir, "user.config");

                    var cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                    if (File.Exists(cfg.FilePath))
                    {
                        //copy only, if I am not a "readonly" instance
                        if (!AppEnvironment.IsReadOnly())
                        {
                            Logging.Debug(string.Format("Saving {0} to local user.config", cfg.FilePath));
                            File.Copy(cfg.FilePath, localConfig, true);
                        }

                        //delete user.config and parent folder (version)
                        var fileInfo = new FileInfo(cfg.FilePath);
                        Logging.Debug("Removing User.config: " + cfg.FilePath);
                        fileInfo.Directory.Parent.Delete(true);
                    }
                }


            }
            catch (Exception ex)
            {
                Logging.Error(ex, false);
            }
        }

        /// <summary>
        /// Returns true when closing may proceed. Yes (0) saves the config. No (1) reloads the
        /// saved config and removes the phonebook entries of L2TP connections whose rendezvous
        /// connection is not in it. Cancel (2) or closing the dialog returns false.
        /// </summary>
        private bool AskSaveConfigAndClose()
        {
            var config = new TaskDialogOptions
            {
                Title = Res.UnsafedChanges,
                MainInstruction = Res.ThereAreUnsafedChanges,
                Owner = this,
                Content = Res.SaveBeforeClosing
            };
            config.CustomButtons = new[] { Res._Yes, Res._No, Res._Cancel };
            config.MainIcon = VistaTaskDialogIcon.Information;


            TaskDialogResult res = TaskDialog.Show(config);

            if (!res.CustomButtonResult.HasValue)
            {
                return false;
            }

            switch (res.CustomButtonResult.Value)
            {
                case 0:
                    XmlConfigurator.SaveConfig(DataContext);
                    break;
                case 1:
                    var viewModel = (DataContext as MainWindowViewModel);
                    if (viewModel == null)
                        return false;
                    //remove phonebook entries that are now not in the config file
                    var savedconfig = XmlConfigurator.LoadConfig<MainWindowViewModel>();
                    foreach (
                        var l2tpConnection in viewModel.RendezvousConnections.Where(rcon=> !savedconfig.RendezvousConnections.Contains(rcon)).SelectMany(rcon => rcon.L2tpConnections))
                    {
                        l2tpConnection.RemovePhonebookEntry();
                    }
                    break;
                case 2:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only Yes, button 0, allows closing. No or closing the dialog keeps the window open.
        /// </summary>
        private bool AskReallyClose()
        {
            var config = new TaskDialogOptions
            {
                Title = Res.ReallyClose,
                MainInstruction = Res.AreYouSureToExit,
                Owner = this
            };
            config.CustomButtons = new[] { Res._Yes, Res._No };
            config.MainIcon = VistaTaskDialogIcon.Information;


            TaskDialogResult res = TaskDialog.Show(config);

            if (!res.CustomButtonResult.HasValue)
            {
                return false;
            }

            return res.CustomButtonResult.Value == 0;
        }

        /// <summary>
        /// The remove-password command is enabled only while a stored password exists.
        /// </summary>
        private void RemovePw_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {

            e.CanExecute = !string.IsNullOrEmpty(Properties.Settings.Default.ConfigPassword);
        }

        /// <summary>
        /// Opens or focuses the tab of a clicked connection. The sender may be a list item holding
        /// the connection or the connection itself; anything else is ignored. Tabs are unique per
        /// connection ID, so a second click only selects the existing tab.
        /// </summary>
        private void RendezvousConnectionList_OnElementClick(object sender, RoutedEventArgs e)
        {
            Logging.Debug("RendezvousConnectionList_OnElementClick");

            RendezvousConnection rcon = null;

            if (sender is ListViewItem)
            {
                rcon = (sender as ListViewItem).Content as RendezvousConnection;
            }

            if (sender is RendezvousConnection)
            {
                rcon = (RendezvousConnection)sender;
            }
            var viewModel = (DataContext as MainWindowViewModel);
            if (rcon == null ||
                viewModel == null)
                return;

            // Add Document if not there
            if (viewModel.Documents.All(d => d.RendezvousConnection.ID != rcon.ID))
            {
                var rendezvousConnectionViewModel = new RendezvousConnectionViewModel(rcon);
                viewModel.Documents.Add(rendezvousConnectionViewModel);

                viewModel.SelectedDocument = rendezvousConnectionViewModel;
            }
            else //set focus to document
            {
                viewModel.SelectedDocument =
                    viewModel.Documents.First(d => d.RendezvousConnection.ID == rcon.ID);
            }
        }

        /// <summary>
        /// Removes the closed tab from Documents, so the layout on exit no longer includes it and a
        /// later click creates it anew.
        /// </summary>
        private void DockingManager_OnDocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            MainWindowViewModel viewModel = (DataContext as MainWindowViewModel);
            var document = e.Document.Content as RendezvousConnectionViewModel;

            if (viewModel == null || document == null)
                return;

            viewModel.Documents.Remove(document);

        }


        /// <summary>
        /// Opens the link stored in the resources through the shell. Failures are logged instead of
        /// thrown.
        /// </summary>
        private void genuaIcon_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(Res.GenuaLink);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        /// <summary>
        /// Changes the config password. The old password must match ConfigPassword; an explicit
        /// cancel of either dialog stops. The stored password is removed before the new one is
        /// optionally saved. All secrets are then re-encrypted from their clear values: the config
        /// key, every L2TP pre-shared key, and each maintainer and operator secret.
        /// </summary>
        private void ChangeConfigPassword_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (DataContext as MainWindowViewModel);
            if (viewModel == null)
                return;

            var askViewModel = new AskCredentialsViewModel
            {
                Title = Res.Password,
                Text = Res.OldPasswordMainConfig,
                AskForSave = false,
                EnableCancel = true
            };

            var dialogResult = new AskCredentialView { Owner = this, DataContext = askViewModel }.ShowDialog();

            if (dialogResult.HasValue && !dialogResult.Value)
            {
                return;
            }

            if (ConfigCrypto.ToInsecureString(askViewModel.Password) != ConfigCrypto.ToInsecureString(ConfigPassword))
            {
                Logging.Error(Res.WrongPassword, true);
                return;
            }

            var askNewViewModel = new AskCredentialsViewModel
            {
                Title = Res.Password,
                Text = Res.NewPasswordMainConfig,
                AskForSave = !AppEnvironment.IsUsb(),
                RequireConfirmation = true,
                EnableCancel = true,
                AllowEmpty = false
            };

            dialogResult = new AskCredentialView { Owner = this, DataContext = askNewViewModel }.ShowDialog();

            if (dialogResult.HasValue && !dialogResult.Value)
            {
                return;
            }

            //remove config password from settings
            RemoveConfigPassword();

            SecureString newPassword = askNewViewModel.Password;

            // save config password
            if (askNewViewModel.SavePassword)
            {
                SaveConfigPassword(askNewViewModel.Password);
            }

            try
            {
                viewModel.Key = ConfigCrypto.Encrypt(viewModel.ClearKey, newPassword);
                foreach (RendezvousConnection rendezvousConnection in viewModel.RendezvousConnections)
                {
                    foreach (L2tpConnection l2TpConnection in rendezvousConnection.L2tpConnections)
                    {
                        l2TpConnection.PSK.Passphrase = ConfigCrypto.Encrypt(l2TpConnection.PSK.ClearPassphrase, newPassword);
                    }
                }
                foreach (Maintainer maintainer in viewModel.Maintainers)
                {
                    maintainer.L2tpPassphrase.Passphrase = ConfigCrypto.Encrypt(maintainer.L2tpPassphrase.ClearPassphrase, newPassword);
                    maintainer.PrivateKey.Key = ConfigCrypto.Encrypt(maintainer.PrivateKey.ClearKey, newPassword);
                }
                foreach (Operator @operator in viewModel.Operators)
                {
                    @operator.PrivateKey.Key = ConfigCrypto.Encrypt(@operator.PrivateKey.ClearKey, newPassword);
                }

                // ConfigPassword is replaced only after every field has been re-encrypted without
                // an exception.
                ConfigPassword = newPassword;

                // The file is written at once only when the save option was ticked. Otherwise the
                // re-encrypted values wait for autosave or the closing prompt.
                if (askNewViewModel.SavePassword)
                {
                    XmlConfigurator.SaveConfig(viewModel);
                    viewModel.ConfigIsDirty = XmlConfigurator.IsConfigDirty(viewModel);
                }


                Logging.Info(Res.ChangedPassword);

            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }
        #endregion

        
        /// <summary>
        /// Clears before subscribing. Removing a handler that is not attached does nothing on an
        /// ordinary C# event, so repeated calls leave exactly one subscription per handler. That is
        /// why the many rewiring loops above are harmless.
        /// </summary>
        private void SetSshEvents(SshConnection sshConnection)
        {
            ClearSshEvents(sshConnection);
            sshConnection.HostKeyVerificationNeeded += sshConnection_HostKeyVerificationNeeded;
            sshConnection.LoginPassphraseNeeded += sshConnection_LoginPassphraseNeeded;
            sshConnection.PrivateKeyPassphraseNeeded += sshConnection_PrivateKeyPassphraseNeeded;
            sshConnection.SmartCardPinNeeded += SshConnectionOnSmartCardPinNeeded;
            sshConnection.ConnectionStatusChanged += ConnectionStatusChanged;
            sshConnection.Changed += SshConnectionOnChanged;
            sshConnection.WaitForSmartCard += SshConnectionOnWaitForSmartCard;
        }

        private void ClearSshEvents(SshConnection sshConnection)
        {
            sshConnection.HostKeyVerificationNeeded -= sshConnection_HostKeyVerificationNeeded;
            sshConnection.LoginPassphraseNeeded -= sshConnection_LoginPassphraseNeeded;
            sshConnection.PrivateKeyPassphraseNeeded -= sshConnection_PrivateKeyPassphraseNeeded;
            sshConnection.SmartCardPinNeeded -= SshConnectionOnSmartCardPinNeeded;
            sshConnection.ConnectionStatusChanged -= ConnectionStatusChanged;
            sshConnection.Changed -= SshConnectionOnChanged;
            sshConnection.WaitForSmartCard -= SshConnectionOnWaitForSmartCard;
        }

        /// <summary>
        /// Uses the same clear-then-add pattern as SetSshEvents, for the only L2TP event handled
        /// here.
        /// </summary>
        private void SetL2tpEvents(L2tpConnection l2tpConnection)
        {
            ClearL2tpEvents(l2tpConnection);
            l2tpConnection.ConnectionStatusChanged += ConnectionStatusChanged;
        }

        private void ClearL2tpEvents(L2tpConnection l2tpConnection)
        {
            l2tpConnection.ConnectionStatusChanged -= ConnectionStatusChanged;
        }

        /// <summary>
        /// The clicked control's Tag is passed on as a string, or as null when it is not a string,
        /// together with the main view model.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
                return;

            var viewModel = new SettingsViewModel(DataContext as MainWindowViewModel, control.Tag as string);
            new SettingsView { DataContext = viewModel, Owner = this }.ShowDialog();
        }

        private void ShowLogFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Hands the log file path to the shell, which opens it with its default program.
                // Errors are logged.
                Process.Start(Logging.Logfile);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        private void History_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (DataContext as MainWindowViewModel);
            if (viewModel == null)
                return;

            // The history window gets the same HistoryEntries instance, not a copy.
            var historyViewModel = new HistoryViewModel
            {
                HistoryEntries = viewModel.HistoryEntries
            };

            // No modal window ... simply show
            new HistoryWindow { DataContext = historyViewModel, Owner = this }.Show();
        }

        /// <summary>
        /// Toggles every application window, plugin windows included. When showing, only the main
        /// window is activated and focused.
        /// </summary>
        private void ShowHideMainWindow_Click(object sender, RoutedEventArgs e)
        {
            if (Visibility != Visibility.Visible)
            {
                // Show all windows, focus the MainWindow
                foreach (Window window in Application.Current.Windows)
                {
                    window.Show();
                    if (window.Equals(Application.Current.MainWindow))
                    {
                        // Give focus
                        window.Activate();
                        window.Focus();
                    }
                }
            }
            else
            {
                // Hide all Windows, including attached pluginwindows
                foreach (Window window in Application.Current.Windows)
                {
                    window.Hide();
                }
            }
        }

        private void OpenHandbook_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string address = Res.ManualLink;
                Logging.Debug("Opening Link: " + address);
                Process.Start(address);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        #region Strg+t

        /// <summary>
        /// Opens or brings forward an SSH terminal for the selected connection in the active tab.
        /// It needs a connection tab whose selected connection is SSH. Each connection has at most
        /// one terminal in Terminals.
        /// </summary>
        private void StartTerminal_Click(object sender, ExecutedRoutedEventArgs e)
        {
            MainWindowViewModel viewmodel = DataContext as MainWindowViewModel;

            if (viewmodel == null)
            {
                return;
            }

            var currentRendezvousConnectionViewModel = viewmodel.SelectedDocument as RendezvousConnectionViewModel;

            if (currentRendezvousConnectionViewModel == null)
            {
                return;
            }

            var sshcon = currentRendezvousConnectionViewModel.SelectedConnection as SshConnection;

            if (sshcon == null)
            {
                return;
            }

            // Every window in Terminals must have an SshTerminalViewModel as DataContext, or this
            // cast throws.
            var view = viewmodel.Terminals.FirstOrDefault(t =>
                ((SshTerminalViewModel) t.DataContext).Connection == sshcon);

            if (view != null)
            {
                // bring the existing terminal to front
                view.WindowState = WindowState.Normal;
                view.Activate();
                view.Focus();
                return;
            }


            view = new SshTerminal(sshcon) {Owner = this};

            //Close with MainWindow
            Closed += (a, b) => view.Close();

            // Removing the terminal from the list on close lets the next Ctrl+T create a new one.
            view.Closed += (a, b) => viewmodel.Terminals.Remove(view);

            viewmodel.Terminals.Add(view);

            view.Show();
        }

        #endregion

        #region Strg+F (Suche)

        /// <summary>
        /// Selects the main view model, which is the connection list pane, and then focuses the
        /// TextBox named "SearchTextbox" if one is found under the main window.
        /// </summary>
        private void Search_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var viewmodel = (DataContext as MainWindowViewModel);

            if (viewmodel == null)
            {
                return;
            }

            viewmodel.SelectedDocument = viewmodel;

            var textbox = UIHelper.FindChild<TextBox>(Application.Current.MainWindow, "SearchTextbox");
            if (textbox != null) textbox.Focus();
        }

        #endregion

        /// <summary>
        /// Builds a string of uppercase letters from cryptographic random bytes. Bytes of 234 and
        /// above are rejected because 234 = 9 × 26, so values 0–233 map evenly onto the 26 letters,
        /// nine each. Example: byte 27 gives 27 % 26 = 1, so 65 + 1 is 'B'. Size 24 yields 24
        /// letters.
        /// </summary>
        private string RandomString(int size)
        {
            var builder = new StringBuilder();
            using (var random = new RNGCryptoServiceProvider())
            {
                var buffer = new byte[1];
                for (var i = 0; i < size; i++)
                {
                    do
                    {
                        random.GetBytes(buffer);
                    } while (buffer[0] >= 234);
                    char ch = Convert.ToChar(65 + buffer[0] % 26);
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Flips the view model's ShowDetails flag on each execution.
        /// </summary>
        private void ToggleDetails_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var viewmodel = (DataContext as MainWindowViewModel);
            if (viewmodel == null)
                return;

            viewmodel.ShowDetails = !viewmodel.ShowDetails;
        }


        /// <summary>
        /// Type.GetType with throwOnError false returns null for a missing type, so the check never
        /// throws.
        /// </summary>
        private bool IsNet45OrNewer()
        {
            // Class "ReflectionContext" exists from .NET 4.5 onwards.
            return Type.GetType("System.Reflection.ReflectionContext", false) != null;
        }
    }
}
