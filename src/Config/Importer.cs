/*
 * Reads an XML settings file and merges it into a MainWindowViewModel: the single fuser becomes a
 * maintainer, servicebox elements become rendezvous connections run by an operator copied from
 * that maintainer, command elements become commands, and fbz elements become rendezvous
 * connections with SSH forwardings and L2TP connections. Encrypted values (SSH key, L2TP
 * passphrase, host keys, PSKs) are decrypted by ConfigCrypto with a secret that PasswordNeeded
 * supplies on first use and that is then cached. Name clashes go through the AlreadyExists event,
 * whose answer can carry over to later clashes. Host keys are added to the known hosts file, and
 * local ports the file leaves out are picked by FreePort. Validation errors are logged and end the
 * import early, and items already added stay in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using ReSI.Crypto;
using ReSI.L2TP;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using Renci.SshNet;
using ReSI_Resources.Properties;
using WPFLocalizeExtension.Engine;

namespace ReSI.Config {
    /// <summary>
    /// Imports old ReCon Settings.
    /// </summary>
    internal class Importer : IDisposable {
        /// <summary>
        /// Secret for Decryption.
        /// </summary>
        private SecureString _secret;

        /// <summary>
        /// Filename of Source.
        /// </summary>
        private string _filename;

        #region IDisposable

        /// <summary>
        /// Releases nothing; implementing IDisposable only lets callers wrap the importer in a
        /// using statement.
        /// </summary>
        public void Dispose() {}

        #endregion

        #region Event PasswordNeeded

        public delegate void PasswordNeededEventHandler(object sender, PasswordNeededEventArgs e);

        /// <summary>
        /// Raised from the Secret getter; a handler is expected to store the passphrase in the
        /// event args, and whatever it leaves there is returned to the decryption calls.
        /// </summary>
        public event PasswordNeededEventHandler PasswordNeeded;

        /// <summary>
        /// Returns a valid Secret for ConfigCrypto.
        /// </summary>
        private SecureString Secret {
            // Lazy: the event is raised on the first decryption only, and the result is reused for
            // the rest of this instance. If the handler leaves the passphrase null, _secret stays
            // null and the next access raises the event again.
            get { return _secret ?? (_secret = RaisePasswordNeeded(_filename)); }
        }

        #endregion

        #region Event AlreadyExists

        public delegate void AlreadyExistsEventHandler(object sender, AlreadyExistsEventArgs e);

        /// <summary>
        /// Raised when an imported maintainer or rendezvous connection has a name already in use;
        /// the handler's DoImport, Rename and ApplyToAll answers decide whether the item is kept,
        /// renamed or skipped.
        /// </summary>
        public event AlreadyExistsEventHandler AlreadyExists;

        #endregion

        /// <summary>
        /// Imports the given ReCon Settings.
        /// </summary>
        /// <param name="filename">filename of resource</param>
        /// <param name="viewmodel">viewmodel for modification</param>
        public void Import(string filename, MainWindowViewModel viewmodel) {
            try {
                // Auto save is off while the view model is changed item by item, so the partial
                // import is not saved after each addition.
                viewmodel.AutoSave = false;
                DoImport(filename, viewmodel);
            }
            finally {
                // Runs even when DoImport throws (for example on malformed XML), and sets auto
                // save to true rather than to whatever it was before.
                viewmodel.AutoSave = true;
            }
        }

        /// <summary>
        /// Imports the given ReCon Settings.
        /// </summary>
        /// <param name="filename">filename of resource</param>
        /// <param name="viewmodel">viewmodel for modification</param>
        private void DoImport(string filename, MainWindowViewModel viewmodel) {
            _filename = filename;
            Logging.Info("Importing Config from: '{0}'", _filename);
            // XDocument.Parse throws on malformed XML; the exception leaves Import after the
            // finally block has restored auto save.
            XDocument doc = XDocument.Parse(File.ReadAllText(_filename, Encoding.UTF8));
            Maintainer maintainer = null;
            AlreadyExistsEventArgs alreadyExists = null;
            if (doc.Root == null) {
                Logging.Error(Resources.NoRootElement, true);
                return;
            }
            // Descendants searches the whole tree, so a fuser nested anywhere under the root
            // counts.
            var fusers = doc.Root.Descendants("fuser");
            // Exactly one fuser is accepted; zero or several end the import, so every later loop
            // can rely on maintainer being set.
            if (!fusers.Any() || fusers.Count() > 1) {
                Logging.Error(Resources.TooManyFuser, true);
                return;
            }
            foreach (XElement fuser in fusers) {
                XElement name = fuser.Element("name");
                XElement loginname = fuser.Element("loginname");
                if (name == null || loginname == null) {
                    Logging.Error(Resources.FuserNoName, true);
                    return;
                }
                // The maintainer is only built here; it is added to viewmodel.Maintainers later,
                // when the first fbz is imported.
                maintainer = new Maintainer {
                    ID = viewmodel.GetFreeMaintainerId(),
                    Name = name.Value,
                    Loginname = loginname.Value
                };

                XElement sshkey = fuser.Element("sshkey");
                if (sshkey != null) {
                    // A key that decrypts to an empty string skips the validity check and is still
                    // stored below; a non-empty key that PrivateKeyFile rejects ends the import.
                    if (!string.IsNullOrEmpty(ConfigCrypto.Decrypt(sshkey.Value, Secret, true))) {
                        if (!PrivateKeyFile.PrivateKeyIsValid(ConfigCrypto.Decrypt(sshkey.Value, Secret, true))) {
                            Logging.Error(Resources.InvalidPrivateKey, true);
                            return;
                        }
                    }
                    maintainer.PrivateKey = new SshPrivateKey {ClearKey = ConfigCrypto.Decrypt(sshkey.Value, Secret, true)};
                }

                XElement l2tp = fuser.Element("l2tp");
                if (l2tp != null) {
                    maintainer.L2tpPassphrase = new L2tpPassphrase {
                        ClearPassphrase = ConfigCrypto.Decrypt(l2tp.Value, Secret, true)
                    };
                }

                var ldap = fuser.Element("ldap");
                if (ldap != null) {
                    // Boolean.Parse accepts only "true" or "false" (any case) and throws on
                    // anything else.
                    maintainer.IsLdap = Boolean.Parse(ldap.Value);
                }

                // A name used by neither an existing maintainer nor an operator needs no question,
                // so the loop moves on.
                if (viewmodel.Maintainers.All(m => m.Name != maintainer.Name) &&
                    viewmodel.Operators.All(o => o.Name != maintainer.Name)) {
                    continue;
                }
                // A stored answer with ApplyToAll set is reused without raising the event again;
                // otherwise the user is asked, with a free role name offered as the rename target.
                if (alreadyExists == null || alreadyExists.ApplyToAll == false) {
                    alreadyExists = RaiseAlreadyExists("Role", maintainer.Name, viewmodel.GetFreeRoleName(maintainer.Name));
                }
                // Accepting the clash keeps the maintainer (renamed if asked); declining ends the
                // whole import, unlike declined rendezvous connections further down, which are
                // only skipped.
                if (alreadyExists.DoImport) {
                    if (alreadyExists.Rename) {
                        maintainer.Name = viewmodel.GetFreeRoleName(maintainer.Name);
                    }
                    continue;
                }
                return;
            }

            // This answer is shared by the servicebox loop and the fbz loop, so an ApplyToAll
            // given for a service box also settles later fbz clashes.
            AlreadyExistsEventArgs alreadyExistsRendezvousConnection = null;
            Operator op = null;
            foreach (XElement servicebox in doc.Root.Descendants("servicebox")) {
                // One operator is created on the first service box and reused by all others; it
                // copies the maintainer's login name, name, LDAP flag and the Key of its private
                // key.
                if (op == null) {
                    op = new Operator {ID = viewmodel.GetFreeOperatorId(), Loginname = maintainer.Loginname, Name = maintainer.Name, PrivateKey = new SshPrivateKey {Key = maintainer.PrivateKey.Key}, IsLdap = maintainer.IsLdap};
                }
                XElement addr = servicebox.Element("addr");
                if (addr == null) {
                    Logging.Error(Resources.ServiceBoxNoAddr, true);
                    return;
                }
                if (servicebox.Element("name") == null) {
                    Logging.Error(Resources.FbzNoName, true);
                    return;
                }
                int port = SshConnection.DefaultPort;
                XElement sshport = servicebox.Element("sshport");
                if (sshport != null) {
                    // Int32.Parse throws on a non-numeric port, which leaves the import with the
                    // exception.
                    port = Int32.Parse(sshport.Value);
                }
                XElement hostkey = servicebox.Element("hostkey");
                if (hostkey != null) {
                    string hostname = addr.Value;
                    // Known-hosts style naming: the default port keeps the bare address, any other
                    // port wraps it, so address box1 with port 2222 becomes "[box1]:2222".
                    if (port != SshConnection.DefaultPort) {
                        hostname = String.Format("[{0}]:{1}", hostname, port);
                    }
                    // An entry already listing this host name is left as it is; a host key is only
                    // added for unknown hosts.
                    if (viewmodel.KnownHostsFile.KnownHostsEntries.Any(k => k.Hostnames.Any(h => h == hostname))) {
                    }
                    else {
                        var knownHostEntry = new SshKnownHostsFileEntry();
                        // The decrypted host key is split on spaces; the first part is the key
                        // type and the second the key, so a value with fewer than two parts
                        // throws.
                        string[] tmp = ConfigCrypto.Decrypt(hostkey.Value, Secret, true).Split(' ');
                        knownHostEntry.Hostnames = new[] {hostname};
                        knownHostEntry.KeyType = tmp[0];
                        knownHostEntry.Key = tmp[1];
                        viewmodel.KnownHostsFile.AddNewKnownHostsEntry(knownHostEntry);
                    }
                }
                var sshConnection = new SshConnection(addr.Value, port);
                var rendezvousConnection = new RendezvousConnection {
                    ID = viewmodel.GetFreeRendezvousId(),
                    Name = servicebox.Element("name").Value,
                    Operator = op
                };
                rendezvousConnection.SshConnections.Add(sshConnection);
                // The operator is added once, matched by ID, and is added even when the connection
                // itself is skipped below.
                if (!viewmodel.Operators.Any(o => op != null && o.ID == op.ID)) {
                    viewmodel.Operators.Add(op);
                }
                // On a name clash the connection is added only if the answer says DoImport;
                // declining skips just this service box and the import goes on.
                if (viewmodel.RendezvousConnections.Any(r => r.Name == rendezvousConnection.Name)) {
                    if (alreadyExistsRendezvousConnection == null || alreadyExistsRendezvousConnection.ApplyToAll == false) {
                        alreadyExistsRendezvousConnection = RaiseAlreadyExists("ServiceBox", rendezvousConnection.Name, viewmodel.GetFreeRendezvousName(rendezvousConnection.Name));
                    }
                    if (alreadyExistsRendezvousConnection.DoImport) {
                        if (alreadyExistsRendezvousConnection.Rename) {
                            rendezvousConnection.Name = viewmodel.GetFreeRendezvousName(rendezvousConnection.Name);
                        }
                        viewmodel.RendezvousConnections.Add(rendezvousConnection);
                    }
                }
                else {
                    viewmodel.RendezvousConnections.Add(rendezvousConnection);
                }
            }

            // Commands are imported before the fbz elements because forwardings and L2TP targets
            // look commands up by name.
            foreach (XElement commands in doc.Root.Descendants("commands")) {
                if (commands == null) {
                    continue;
                }
                foreach (XElement command in commands.Descendants("command")) {
                    XAttribute commandid = command.Attribute("id");
                    XElement cmdfilename = command.Element("filename");
                    XElement arguments = command.Element("arguments");
                    // An existing command with the same name as the id attribute is updated in
                    // place; without a match, or without an id attribute, a new command with a
                    // free ID is made.
                    var cmd = viewmodel.Commands.FirstOrDefault(c => commandid != null && c.Name == commandid.Value);
                    if (cmd == null) {
                        cmd = new Command(viewmodel.GetFreeCommandId());
                    }
                    cmd.Arguments = arguments == null ? "" : arguments.Value;
                    cmd.FileName = cmdfilename == null ? "" : cmdfilename.Value;
                    cmd.Name = commandid == null ? "" : commandid.Value;
                    // Updated commands already sit in the list, so only new IDs are added.
                    if (viewmodel.Commands.All(c => c.ID != cmd.ID)) {
                        viewmodel.Commands.Add(cmd);
                    }
                }
            }

            foreach (XElement fbz in doc.Root.Descendants("fbz")) {
                XElement name = fbz.Element("name");
                if (name == null) {
                    Logging.Error(Resources.FbzNoName, true);
                    return;
                }
                XElement nosp = fbz.Element("noshellparsing");
                // CenterID takes the fbz id attribute, or null when it is missing.
                var rendezvousConnection = new RendezvousConnection {ID = viewmodel.GetFreeRendezvousId(), Maintainer = maintainer, Name = name.Value, CenterID = (fbz.Attribute("id")) != null ? fbz.Attribute("id").Value : null};
                Logging.Debug(@"Importing RendezvousConnection: " + rendezvousConnection.GetPropertiesString());

                // Forwardings with the same address and SSH port are grouped into one
                // SshConnection on this rendezvous connection.
                foreach (XElement forwarding in fbz.Descendants("forwarding")) {
                    XAttribute fwid = forwarding.Attribute("id");
                    XElement fwaddr = forwarding.Element("addr");
                    XElement fwremoteBound = forwarding.Element("remoteaddr");
                    XElement fwcommand = forwarding.Element("command");
                    XElement fwauto = forwarding.Element("autostartcommand");
                    XElement fwname = forwarding.Element("name");
                    XElement fwfuser = forwarding.Element("fusername");
                    XElement fwfuserdesc = forwarding.Element("fuserdesc");
                    XElement port = forwarding.Element("port");
                    XElement fwlbound = forwarding.Element("s7addr");
                    XElement fwlport = forwarding.Element("s7port");
                    XElement targetAddress = forwarding.Element("targetaddr");
                    XElement sshport = forwarding.Element("sshport");
                    XElement hostkey = forwarding.Element("hostkey");
                    if (fwaddr == null) {
                        Logging.Error(Resources.FwNoAddr, true);
                        return;
                    }
                    int fwsshport = SshConnection.DefaultPort;
                    if (sshport != null) {
                        fwsshport = Int32.Parse(sshport.Value);
                    }
                    if (hostkey != null) {
                        string hostname = fwaddr.Value;
                        if (fwsshport != SshConnection.DefaultPort) {
                            hostname = String.Format("[{0}]:{1}", hostname, fwsshport);
                        }
                        if (viewmodel.KnownHostsFile.KnownHostsEntries.Any(k => k.Hostnames.Any(h => h == hostname))) {
                        }
                        else {
                            var knownHostEntry = new SshKnownHostsFileEntry();
                            string[] tmp = ConfigCrypto.Decrypt(hostkey.Value, Secret, true).Split(' ');
                            knownHostEntry.Hostnames = new[] {hostname};
                            knownHostEntry.KeyType = tmp[0];
                            knownHostEntry.Key = tmp[1];
                            viewmodel.KnownHostsFile.AddNewKnownHostsEntry(knownHostEntry);
                        }
                    }

                    // A given s7port is used as is; otherwise FreePort picks one, and it returns 0
                    // when no main window view model is reachable.
                    uint fwLPort;
                    if (fwlport != null) {
                        fwLPort = UInt32.Parse(fwlport.Value);
                    }
                    else {
                        try {
                            fwLPort = FreePort();
                        }
                        catch (Exception ex) {
                            Logging.Error(ex, true);
                            return;
                        }
                    }
                    // LocalBound defaults to loopback. The command is looked up by name when given
                    // (null if no command has that name), else the first command in the list is
                    // used. The forwarding counts as S7 when either s7addr or s7port is present.
                    var tempForwarding = new SshForwarding {
                        LocalBound = (fwlbound == null) ? "127.0.0.1" : fwlbound.Value,
                        RemoteBound = (fwremoteBound == null) ? SshConnection.DefaultRemoteBound : fwremoteBound.Value,
                        LocalPort = fwLPort,
                        Command = (fwcommand != null) ? viewmodel.Commands.FirstOrDefault(c => c.Name == fwcommand.Value) : viewmodel.Commands.FirstOrDefault(),
                        AutostartCommand = fwauto != null && Boolean.Parse(fwauto.Value),
                        IsS7 = (fwlbound != null || fwlport != null)
                    };
                    if (fwname != null) {
                        tempForwarding.Name = fwname.Value;
                        tempForwarding.FuserName = fwname.Value;
                    }
                    if (fwfuserdesc != null) {
                        tempForwarding.Description = fwfuserdesc.Value;
                        tempForwarding.FuserDescription = fwfuserdesc.Value;
                    }

                    // Set after the name, so an explicit fusername wins over the name for
                    // FuserName while Name keeps the name.
                    if (fwfuser != null) {
                        tempForwarding.FuserName = fwfuser.Value;
                    }

                    if (fwid != null) {
                        tempForwarding.CenterID = fwid.Value;
                    }
                    // The remote port is required; this check runs after a local port may already
                    // have been chosen.
                    if (port == null) {
                        Logging.Error(Resources.FwNoPort, true);
                        return;
                    }
                    uint remotePort;
                    if (!UInt32.TryParse(port.Value, out remotePort)) {
                        Logging.Error("CannotParsePort", true);
                        return;
                    }
                    tempForwarding.RemotePort = remotePort;

                    // When an SSH connection to the same address and port exists, the forwarding
                    // is appended to it instead of creating a second connection.
                    if (rendezvousConnection.SshConnections.Any(s => s.Address == fwaddr.Value && s.Port == fwsshport)) {
                        rendezvousConnection.SshConnections.First(s => s.Address == fwaddr.Value && s.Port == fwsshport).Forwardings.Add(tempForwarding);
                    }
                    else {
                        // NoShellParsing comes from the fbz element, so all new SSH connections of
                        // one fbz share it.
                        var ssh = new SshConnection(fwaddr.Value, fwsshport) {NoShellParsing = nosp != null && Boolean.Parse(nosp.Value)};
                        bool dynamic = false;
                        // Each dynamic child becomes its own SOCKS forwarding whose target port is
                        // the child's value; any dynamic child replaces the plain forwarding built
                        // above.
                        foreach (XElement dyn in forwarding.Descendants("dynamic")) {
                            dynamic = true;
                            // UInt32.Parse throws on a value that is not a non-negative number.
                            var rport = UInt32.Parse(dyn.Value);
                            if (targetAddress == null || string.IsNullOrEmpty(targetAddress.Value)) {
                                Logging.Error("TargetAddr is needed for Dynamic Forwarding", true);
                                return;
                            }
                            // Copies the plain forwarding's settings and suffixes the names with
                            // the port, so name "Web" with value 8080 gives "Web - 8080".
                            var tempDynamicForwarding = new SshForwarding {
                                LocalBound = tempForwarding.LocalBound,
                                LocalPort = tempForwarding.IsS7 ? rport : FreePort(),
                                RemoteBound = tempForwarding.RemoteBound,
                                RemotePort = tempForwarding.RemotePort,
                                TargetAddr = targetAddress.Value,
                                TargetPort = rport,
                                Command = tempForwarding.Command,
                                AutostartCommand = tempForwarding.AutostartCommand,
                                IsS7 = tempForwarding.IsS7,
                                Name = String.Format("{0} - {1}", tempForwarding.Name, rport),
                                FuserName = String.Format("{0} - {1}", tempForwarding.FuserName, rport),
                                Description = tempForwarding.Description,
                                FuserDescription = tempForwarding.FuserDescription,
                                CenterID = tempForwarding.CenterID,
                                IsSocks = true
                            };
                            // S7 forwardings use the dynamic port as their local port.
                            if (tempDynamicForwarding.IsS7) {
                                tempDynamicForwarding.LocalPort = rport;
                            }
                            ssh.Forwardings.Add(tempDynamicForwarding);
                        }
                        if (!dynamic) {
                            ssh.Forwardings.Add(tempForwarding);
                        }
                        rendezvousConnection.SshConnections.Add(ssh);
                    }
                }

                foreach (XElement l2tp in fbz.Descendants("l2tp")) {
                    XAttribute id = l2tp.Attribute("id");
                    XElement addr = l2tp.Element("addr");
                    XElement targetAddr = l2tp.Element("targetaddr");
                    // Several targetport children are allowed; each one becomes a separate target.
                    IEnumerable<XElement> tport = l2tp.Descendants("targetport");
                    XElement tName = l2tp.Element("name");
                    XElement fuserName = l2tp.Element("fusername");
                    XElement fuserDesc = l2tp.Element("fuserdesc");
                    XElement command = l2tp.Element("command");
                    XElement auto = l2tp.Element("autostartcommand");
                    XElement psk = l2tp.Element("psk");
                    if (addr == null) {
                        Logging.Error(Resources.L2tpNoAddr, true);
                        return;
                    }
                    // Without a psk element the connection gets an empty clear passphrase.
                    string pSK = string.Empty;
                    if (psk != null) {
                        pSK = ConfigCrypto.Decrypt(psk.Value, Secret, true);
                    }
                    L2tpTarget target = null;
                    var targets = new List<L2tpTarget>();
                    // Every parsable targetport builds a new L2tpTarget. All of them go to the new
                    // connection below, or to the connection with the same address that already
                    // exists on this rendezvous connection.
                    if (targetAddr != null && tport.Any()) {
                        foreach (XElement p in tport) {
                            uint port;
                            if (!UInt32.TryParse(p.Value, out port)) {
                                Logging.Error(Resources.InvalidPort, true);
                                // A bad port is logged and only that target is skipped; the rest
                                // of the element is still imported.
                                continue;
                            }
                            target = new L2tpTarget {
                                Address = targetAddr.Value,
                                Port = port,
                                Command = (command != null) ? viewmodel.Commands.FirstOrDefault(c => c.Name == command.Value) : viewmodel.Commands.FirstOrDefault(),
                                AutostartCommand = auto != null && Boolean.Parse(auto.Value)
                            };
                            if (tName != null) {
                                target.Name = tName.Value;
                                target.FuserName = tName.Value;
                            }
                            if (fuserDesc != null) {
                                target.Description = fuserDesc.Value;
                                target.FuserDescription = fuserDesc.Value;
                            }
                            if (fuserName != null) {
                                target.FuserName = fuserName.Value;
                            }
                            targets.Add(target);
                            // When a connection with this address already exists, the target is
                            // added there.
                            if (rendezvousConnection.L2tpConnections.Any(s => s.Address == addr.Value) && target != null) {
                                rendezvousConnection.L2tpConnections.First(s => s.Address == addr.Value).Targets.Add(target);
                            }
                        }
                    }
                    else {
                        Logging.Debug("InvalidTarget");
                    }

                    // If a connection with this address already exists, its targets were added in
                    // the loop above and no second connection is made.
                    if (rendezvousConnection.L2tpConnections.Any(s => s.Address == addr.Value)) {
                        continue;
                    }
                    // IDs count from 0 within this rendezvous connection, and the name combines
                    // both IDs: connection "Plant" with ID 3 and L2TP ID 0 gives "Plant-L2TP-3-0".
                    var l2tpconn = new L2tpConnection {
                        ID = rendezvousConnection.L2tpConnections.Count,
                        Address = addr.Value,
                        PSK = new L2tpPsk {ClearPassphrase = pSK}
                    };
                    l2tpconn.Name = String.Format("{0}-L2TP-{1}-{2}", rendezvousConnection.Name, rendezvousConnection.ID, l2tpconn.ID);
                    foreach (L2tpTarget t in targets) {
                        l2tpconn.Targets.Add(t);
                    }
                    if (id != null) {
                        l2tpconn.CenterID = id.Value;
                    }
                    rendezvousConnection.L2tpConnections.Add(l2tpconn);
                }
                // The maintainer is added on the first fbz only, matched by ID; an import without
                // fbz elements never adds it.
                if (!viewmodel.Maintainers.Any(m => maintainer != null && m.ID == maintainer.ID)) {
                    viewmodel.Maintainers.Add(maintainer);
                }
                // Same clash handling as for service boxes, with the shared answer object, so
                // ApplyToAll from either loop applies here too.
                if (viewmodel.RendezvousConnections.Any(r => r.Name == rendezvousConnection.Name)) {
                    if (alreadyExistsRendezvousConnection == null || alreadyExistsRendezvousConnection.ApplyToAll == false) {
                        alreadyExistsRendezvousConnection = RaiseAlreadyExists("RendezvousConnection", rendezvousConnection.Name, viewmodel.GetFreeRendezvousName(rendezvousConnection.Name));
                    }
                    if (alreadyExistsRendezvousConnection.DoImport) {
                        if (alreadyExistsRendezvousConnection.Rename) {
                            rendezvousConnection.Name = viewmodel.GetFreeRendezvousName(rendezvousConnection.Name);
                        }
                        viewmodel.RendezvousConnections.Add(rendezvousConnection);
                    }
                }
                else {
                    viewmodel.RendezvousConnections.Add(rendezvousConnection);
                }
            }
        }

        /// <summary>
        /// Raises when Passphrase is needed.
        /// </summary>
        /// <param name="filename">filename which includes the key infos</param>
        /// <returns>chosen passphrase</returns>
        private SecureString RaisePasswordNeeded(string filename) {
            var e = new PasswordNeededEventArgs {Filename = filename};
            if (PasswordNeeded != null) {
                PasswordNeeded(this, e);
            }
            // With no subscriber the args are returned as constructed, so the passphrase is
            // whatever PasswordNeededEventArgs holds by default.
            return e.Passphrase;
        }

        /// <summary>
        /// Wraps one clash question: what names the kind of item, who the clashing name, towho the
        /// suggested free name; the returned args carry the handler's answer.
        /// </summary>
        private AlreadyExistsEventArgs RaiseAlreadyExists(string what, string who, string towho) {
            var e = new AlreadyExistsEventArgs(what, who, towho);
            if (AlreadyExists != null) {
                AlreadyExists(this, e);
            }
            return e;
        }

        /// <summary>
        /// Lookup a random free ethernet port for temporary use.
        /// </summary>
        /// <returns>port number</returns>
        public static uint FreePort() {
            MainWindowViewModel viewmodel = null;
            // Invoke is synchronous, so the view model is read on the UI thread and available
            // before the method goes on.
            Application.Current.Dispatcher.Invoke((Action) (() => {
                if ((Application.Current != null) && (Application.Current.MainWindow != null)) {
                    viewmodel = Application.Current.MainWindow.DataContext as MainWindowViewModel;
                }
            }), DispatcherPriority.Normal);
            // Without a main window view model no port can be checked against the config, and 0 is
            // returned instead.
            if (viewmodel == null) {
                Logging.Debug("MainWindowViewModel is null");
                return 0;
            }
            // Binding to port 0 lets the OS choose a free loopback port; the listener is stopped
            // right away, so the port is free only at that moment.
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            uint port = (uint)((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            //start new listener when port is used.
            while (PortIsUsed(viewmodel, port)) {
                tcpListener = new TcpListener(IPAddress.Loopback, 0);
                tcpListener.Start();
                port = (uint)((IPEndPoint)tcpListener.LocalEndpoint).Port;
                tcpListener.Stop();
            }
            return port;
        }

        /// <summary>
        /// Checks if the given port is already set some where.
        /// </summary>
        /// <param name="viewmodel">config</param>
        /// <param name="port">port number</param>
        /// <returns>indicates if the port is already set</returns>
        private static bool PortIsUsed(MainWindowViewModel viewmodel, uint port) {
            // Looks only at LocalPort of SSH forwardings across all rendezvous connections; L2TP
            // targets are not checked.
            return viewmodel.RendezvousConnections.Any(rendezvousConnection => rendezvousConnection.SshConnections.Any(sshConnection => sshConnection.Forwardings.Any(f => f.LocalPort == port)));
        }
    }
}
