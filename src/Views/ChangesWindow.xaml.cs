/*
 * Lets the user review a set of proposed changes to rendezvous connections, maintainers, SSH
 * connections and forwardings, and applies them to the main window's view model when the window
 * closes. The constructor takes the configuration lock and publishes the change set as a window
 * resource. The Closed handler then imports every change it recognises, saves the configuration
 * once and releases the lock. Keys are either a RendezvousConnection or an object array that names
 * a path down to the affected item. Entries that match no known case are logged and otherwise
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ReSI.Configurators;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;

namespace ReSI.Views
{
    public partial class ChangesWindow
    {
        /// <summary>
        /// Maps each changed object, or an object-array path to it, to the action to take on it;
        /// never modified here, only copied in ImportChanges.
        /// </summary>
        private readonly Dictionary<object, SshChangeAction> _changes;
        private readonly MainWindowViewModel _viewmodel;

        public ChangesWindow(Dictionary<object, SshChangeAction> changes)
        {
            _viewmodel = Application.Current.MainWindow.DataContext as MainWindowViewModel;

            // Without the configuration lock the window closes as soon as it is shown (the caller
            // shows it right after construction) and clears the view model, so the Closed handler
            // neither imports nor saves nor releases a lock it never took.
            if (!XmlConfigurator.GetLock(_viewmodel))
            {
                _viewmodel = null;
                Loaded += (sender, args) => Close();
                return;
            }

            _changes = changes;            
            // Stored before InitializeComponent so the resource already exists when the markup is
            // loaded.
            Resources["Changes"] = changes;

            InitializeComponent();
        }

        /// <summary>
        /// Runs however the window is closed, not only through the OK button, so the import happens
        /// whatever DialogResult is.
        /// </summary>
        private void ChangesWindow_OnClosed(object sender, EventArgs e)
        {
            if (_viewmodel == null) return;
            try
            {
                // Autosave is switched off so the many collection edits below don't each trigger a
                // save; the finally block restores it, saves once and releases the lock even if
                // the import throws.
                _viewmodel.AutoSave = false;
                ImportChanges();
            }
            finally
            {
                _viewmodel.AutoSave = true;
                XmlConfigurator.SaveConfig(_viewmodel);
                XmlConfigurator.ReleaseLock(_viewmodel);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult also closes a window shown as a dialog; the explicit Close
            // covers the case where it was shown modelessly.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Walks the original change set, applies each recognised key/action pair and removes it
        /// from a copy; whatever is left in the copy is logged as unknown afterwards. Iterating
        /// _changes while removing from the separate copy keeps the enumeration valid.
        /// </summary>
        private void ImportChanges()
        {
            var otherChanges = new Dictionary<object, SshChangeAction>(_changes);
            foreach (var change in _changes)
            {
                if (change.Key is RendezvousConnection)
                {
                    var rcon = (RendezvousConnection) change.Key;
                    switch (change.Value)
                    {
                        case SshChangeAction.Add:
                            _viewmodel.RendezvousConnections.Add(rcon);
                            otherChanges.Remove(change.Key);
                            continue;
                        case SshChangeAction.Remove:
                            // Live SSH and L2TP connections are stopped, and L2TP phonebook
                            // entries removed, before the connection object is disposed below.
                            foreach (var s in rcon.SshConnections)
                            {
                                if (s.IsConnected) s.Stop();
                            }
                            foreach (var l in rcon.L2tpConnections)
                            {
                                if (l.IsConnected) l.Stop();
                                l.RemovePhonebookEntry();
                            }
                            // The open document is matched by ID rather than by reference, so a
                            // document bound to an equal-ID instance is also closed.
                            var vDocument =
                                _viewmodel.Documents.FirstOrDefault(
                                    d => d.RendezvousConnection.ID == rcon.ID);
                            if (vDocument != null && _viewmodel.Documents.Contains(vDocument))
                                _viewmodel.Documents.Remove(vDocument);
                            _viewmodel.RendezvousConnections.Remove(rcon);
                            rcon.Dispose();
                            otherChanges.Remove(change.Key);
                            continue;
                    }
                }
                if (change.Key is Object[])
                {
                    var items = (Object[])change.Key;
                    var count = items.Count();
                    // Array keys are paths: [rendezvous, maintainer], [rendezvous, ssh connection]
                    // or [rendezvous, ssh connection, forwarding].
                    if (items[0] is RendezvousConnection)
                    {
                        var rcon = (RendezvousConnection) items[0];
                        if (items[1] is Maintainer)
                        {
                            var maintainer = (Maintainer)items[1];
                            switch (change.Value)
                            {
                                // Removing a maintainer also removes and disposes its rendezvous
                                // connection; break leaves only the switch, and the SshConnection
                                // test below then fails for this key.
                                case SshChangeAction.Remove:
                                    _viewmodel.Maintainers.Remove(maintainer);
                                    _viewmodel.RendezvousConnections.Remove(rcon);
                                    rcon.Dispose();
                                    otherChanges.Remove(change.Key);
                                    break;
                            }
                        }
                        if (items[1] is SshConnection)
                        {
                            var connection = (SshConnection)items[1];
                            // A two-element path changes the connection list of the rendezvous
                            // connection itself.
                            if (count == 2)
                            {
                                switch (change.Value)
                                {
                                    case SshChangeAction.Add:
                                        rcon.SshConnections.Add(connection);
                                        otherChanges.Remove(change.Key);
                                        continue;
                                    case SshChangeAction.Remove:
                                        if (connection.IsConnected)
                                            connection.Stop();
                                        rcon.SshConnections.Remove(connection);
                                        otherChanges.Remove(change.Key);
                                        continue;
                                }
                            }
                            else if (count == 3 && items[2] is SshForwarding)
                            {
                                // For a three-element path, e.g. [rcon, conn, fwd] with Add, the
                                // forwarding goes into conn.Forwardings and rcon is not used.
                                var forwarding = (SshForwarding) items[2];
                                switch (change.Value)
                                {
                                    case SshChangeAction.Add:
                                        connection.Forwardings.Add(forwarding);
                                        otherChanges.Remove(change.Key);
                                        continue;
                                    case SshChangeAction.Remove:
                                        if (forwarding.IsConnected)
                                            connection.StopForwarding(forwarding, true);
                                        connection.Forwardings.Remove(forwarding);
                                        otherChanges.Remove(change.Key);
                                        continue;
                                }
                            }
                        }
                    }

                }
            }
            
            // Only leftover array keys are logged, one line per element; a leftover
            // RendezvousConnection key with another action produces no output.
            foreach (var change in otherChanges)
            {
                if (change.Key is Object[])
                {
                    var items = (Object[])change.Key;
                    var count = items.Count();
                    for (var i = 0; i < count; i++)
                        Logging.Debug("Unknown CHANGE: {0} {1} {2} ({3})", i, items[i], change.Value, count);
                        
                }
            }
        }
    }
}
