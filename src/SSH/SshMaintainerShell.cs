/*
 * Keeps one SSH connection in step with the XML that the server reports. Parse first checks for a
 * live client and changed XML, then finds this connection's site (FBZ) in the document. It applies
 * the health check and the site name, then updates the matching local forwardings from each
 * FORWARDING node. Before that update, unless the application is read-only, GetChanges compares
 * the same XML with the maintainer's connections in the main view model. It locks those
 * maintainers, collects add and remove actions and hands them to the connection in one
 * RaiseChanged call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ReSI.Configurators;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI_Resources.Properties;
using Renci.SshNet.Common;
using Renci.SshNet.Messages;
using System.Xml.Linq;

namespace ReSI.SSH
{
    public class SshMaintainerShell
    {
        /// <summary>
        /// Reads the connection's current XML and applies it. With isinital set, every failure is
        /// thrown to the caller. Otherwise the catch logs the error, clears each forwarding's
        /// RemoteStatus and stops the connection. The early exits for no connection, unchanged XML,
        /// no matching site or a FORWARDING without PORT return without touching state.
        /// </summary>
        public static void Parse(SshConnection sshConnection, bool isinital)
        {
            try
            {
                Logging.Debug("ParseMaintainerXmlShell");

                if (!sshConnection.SshClient.IsConnected)
                {
                    Logging.Debug("Not connected, returning...");
                    return;
                }

                // Unchanged XML means nothing to reapply, so every later step, including the
                // change scan, runs only when the document differs.
                if (!sshConnection.XmlChanged())
                {
                    Logging.Debug("No XML Change, returning...");
                    return;
                }

                XDocument xml = sshConnection.GetXml(true);

                if (xml == null || xml.Root == null)
                {
                    // The initial parse fails the start. Later, an empty result on a connection
                    // that has already gone away returns quietly; only a live connection logs the
                    // error and is stopped.
                    if (isinital)
                        throw new SshException(string.Format(Resources.UnableToGetXmlData, "RendezvousBox"));
                    if (!sshConnection.IsConnected || sshConnection.SshClient == null)
                        return;

                    Logging.Error(string.Format(Resources.UnableToGetXmlData, "RendezvousBox"));
                    sshConnection.Stop();
                    return;
                }

                XElement fbznode = xml.Root.Descendants("FBZ")
                    .Where(
                        d =>
                        {
                            var namenode = d.Element("NAME");
                            var idnode = d.Attribute("ID");
                            // A site matches on ID equal to CenterID, or on NAME equal to the
                            // parent connection's Name.
                            return (idnode != null && idnode.Value == sshConnection.ParentConnection.CenterID) || (namenode != null && namenode.Value == sshConnection.ParentConnection.Name);
                        })
                    .FirstOrDefault();

                if (fbznode == null)
                {
                    Logging.Debug("FbzIsNull");
                    return;
                }

                // bool.Parse accepts only "true" or "false", in any case. Any other text throws
                // FormatException, which lands in the outer catch. Without the element, the
                // HealthCheck value from an earlier parse stays in force.
                var healthcheck = xml.Root.Element("HEALTHCHECK");
                if (healthcheck != null)
                    sshConnection.HealthCheck = bool.Parse(healthcheck.Value);

                // A failed health check throws like any other error, so a running connection is
                // stopped and an initial parse fails.
                if (sshConnection.HealthCheck)
                {
                    if(!sshConnection.WscHealtOk())
                        throw new SshException(string.Format(Resources.HealthError, WscApiHelper.ErrorString()));
                }

                var fbznamenode = fbznode.Element("NAME");
                var fbzidnode = fbznode.Attribute("ID");
                if (fbznamenode != null && fbzidnode != null)
                    Logging.Debug("Found FBZ: {0} ({1})", fbznamenode.Value, fbzidnode.Value);


            
                // Only NAME renames the parent connection. The ID is used just for matching and
                // logging.
                if(fbznamenode != null)
                    sshConnection.ParentConnection.Name = fbznamenode.Value;

                // Structural changes are only collected when not read-only. The value updates
                // below still run in read-only mode.
                if (!AppEnvironment.IsReadOnly())
                {
                    GetChanges(xml, sshConnection);
                }

                // Every FORWARDING under the matched site is applied to each local forwarding that
                // has the same CenterID. Several local entries can share one ID, for example one
                // per SOCKS port.
                foreach (var forwardingNode in fbznode.Descendants("FORWARDING"))
                {
                    var openElmnt = forwardingNode.Element("OPEN");
                    var portnode = forwardingNode.Element("PORT");
                    var recordnode = forwardingNode.Element("RECORDING");
                    var sharednode = forwardingNode.Element("SHARE");
                    var namenode = forwardingNode.Element("NAME");
                    var fusernamenode = forwardingNode.Element("FUSERNAME");
                    var fuserdescnode = forwardingNode.Element("FUSERDESC");
                    var s7remotenode = forwardingNode.Element("S7ADDR");
                    var s7portnode = forwardingNode.Element("S7PORT");
                    var accessnode = forwardingNode.Element("ACCESS");
                    var remoteaddrnode = forwardingNode.Element("ADDR");
                    var centerid = forwardingNode.Attribute("ID");

                    // This return leaves the whole Parse, not just this node, so FORWARDING nodes
                    // after it are not applied.
                    if (portnode == null)
                    {
                        Logging.Debug("FwPortIsNull");
                        return;
                    }

                    // The query is lazy. Any and the foreach each run it again over
                    // sshConnection.Forwardings.
                    var forwardings = 
                        from f in sshConnection.Forwardings
                        where f.CenterID == centerid.Value
                        select f;

                    if (forwardings.Any())
                    {
                        foreach (var forwarding in forwardings)
                        {
                            // From ApiV3, recording follows ACCESS, where only "vnc" in any case
                            // gives true and all other values give null. Older APIs give a
                            // RECORDING boolean instead. In both cases Share and Shared change
                            // only when that element is present.
                            if (sshConnection.ApiVersion >= ApiVersion.ApiV3)
                            {
                                if (accessnode != null)
                                {
                                    switch (accessnode.Value.ToLower())
                                    {
                                        case "vnc":
                                            forwarding.Recording = true;
                                            break;
                                        default:
                                            forwarding.Recording = null;
                                            break;
                                    }

                                    forwarding.Share = (sharednode != null ? sharednode.Value : null);
                                    // Shared follows Share: a missing SHARE element or an empty
                                    // value makes it false.
                                    forwarding.Shared = !string.IsNullOrEmpty(forwarding.Share);
                                }
                            }
                            else
                            {
                                if (recordnode != null)
                                {
                                    forwarding.Recording = bool.Parse(recordnode.Value);
                                    forwarding.Share = (sharednode != null ? sharednode.Value : null);
                                    forwarding.Shared = !string.IsNullOrEmpty(forwarding.Share);
                                }
                            }

                            if (openElmnt != null)
                            {
                                // OPEN is parsed as a boolean and becomes the remote status. A
                                // node without OPEN leaves the previous status as it is.
                                forwarding.RemoteStatus = bool.Parse(openElmnt.Value);
                            }


                            if (namenode != null)
                            {
                                // SOCKS entries share one NAME, so the target port is appended to
                                // tell them apart, e.g. NAME "Panel" with TargetPort 1080 gives
                                // "Panel - 1080".
                                forwarding.Name = forwarding.IsSocks ? String.Format("{0} - {1}", namenode.Value, forwarding.TargetPort) : namenode.Value;
                                // FuserName falls back to the name only when empty. A FUSERNAME
                                // element below still overrides it.
                                if (string.IsNullOrEmpty(forwarding.FuserName))
                                {
                                    forwarding.FuserName = forwarding.Name;
                                }
                            }

                            if (fuserdescnode != null)
                            {
                                forwarding.Description = fuserdescnode.Value;
                                forwarding.FuserDescription = fuserdescnode.Value;
                            }

                            if (fusernamenode != null)
                            {
                                // The same port suffix as for Name applies, so FUSERNAME "Svc" on
                                // SOCKS port 1081 gives "Svc - 1081".
                                forwarding.FuserName = forwarding.IsSocks ? String.Format("{0} - {1}", fusernamenode.Value, forwarding.TargetPort) : fusernamenode.Value;
                            }

                            if (s7remotenode != null)
                            {
                                forwarding.LocalBound = s7remotenode.Value;
                            }

                            // Default to 127.0.0.1 if address is set but S7ADDR is empty for backwards-compatibility
                            if (remoteaddrnode != null && forwarding.LocalBound == remoteaddrnode.Value && s7remotenode == null)
                            {
                                // The comparison uses TargetAddr's new value before it is assigned
                                // below, against a LocalBound that may come from an earlier parse.
                                forwarding.LocalBound = "127.0.0.1";
                            }
                            
                            // SOCKS forwardings keep their own LocalPort. uint.Parse throws on a
                            // negative or non-numeric S7PORT, which ends in the catch.
                            if (s7portnode != null && !forwarding.IsSocks)
                            {
                                forwarding.LocalPort = uint.Parse(s7portnode.Value);
                            }

                            // Either S7 element alone marks the forwarding as S7, e.g. S7PORT
                            // without S7ADDR.
                            forwarding.IsS7 = s7remotenode != null || s7portnode != null;

                            if (remoteaddrnode != null)
                            {
                                forwarding.TargetAddr = remoteaddrnode.Value;
                            }

                            // PORT is parsed even when it is unchanged, so a malformed value still
                            // throws into the catch.
                            var port = uint.Parse(portnode.Value);
                            if (forwarding.RemotePort != port)
                            {
                                forwarding.RemotePort = port;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On the initial parse the original exception is passed back to the caller
                // unchanged.
                if (isinital)
                    throw;

                Logging.Error(ex);

                // Clearing RemoteStatus marks each forwarding's remote state as unknown before the
                // connection stops.
                foreach (var forwarding in sshConnection.Forwardings)
                    forwarding.RemoteStatus = null;

                sshConnection.Stop();
            }
        }

        /// <summary>
        /// Compares the XML with the local connections for the same address, port and maintainer
        /// login, and records each difference as an action. Each dictionary key names the objects
        /// affected: a RendezvousConnection alone, or an array of the connection with a maintainer,
        /// an SSH connection or a forwarding. Arrays compare by reference, so each array key is
        /// distinct. Nothing is applied here except a rename of an existing connection.
        /// </summary>
        private static void GetChanges(XDocument xml, SshConnection sshConnection)
        {
            Logging.Debug("Checking for Changes");

            var remotechanges = new Dictionary<object, SshChangeAction>();

            MainWindowViewModel vm = null;

            if (Application.Current == null || Application.Current.Dispatcher == null) return;

            // Invoke is synchronous, so vm is set on the UI thread before the next line reads it.
            // Only this read happens on the dispatcher, and the scan itself runs on the calling
            // thread.
            Application.Current.Dispatcher.Invoke(
                 new Action(() =>
                 {
                     if (Application.Current == null || Application.Current.MainWindow == null)
                         return;

                     vm = Application.Current.MainWindow.DataContext as MainWindowViewModel;
                 }), DispatcherPriority.Normal);

            if (vm == null)
            {
                Logging.Debug("MainWindowViewModel is null");
                return;
            }

            //get RendezvousConnections of Maintainer
            var localconnections = vm.RendezvousConnections.Where(
                rcon => rcon.SshConnections.Any(sshcon => sshcon.Address == sshConnection.Address && sshcon.Port == sshConnection.Port) &&
                        rcon.Maintainer != null && rcon.Maintainer.Loginname == sshConnection.ParentConnection.Maintainer.Loginname).ToArray();

            // Locking is all or nothing. If any GetLock fails, the locks already taken are
            // released in order and no changes are collected.
            var locked = new List<Maintainer>();
            var success = true;
            foreach (var maintainer in localconnections.Select(r => r.Maintainer))
            {
                if (!XmlConfigurator.GetLock(maintainer))
                {
                    success = false;
                    break;
                }
                locked.Add(maintainer);
            }

            Logging.Debug("Alllocked: {0}", success);
            if (!success)
            {
                foreach (var maintainer in locked)
                {
                    XmlConfigurator.ReleaseLock(maintainer);
                }

                Logging.Debug("Unable to lock all maintainers, returning...");
                return;
            }

            // The finally releases every lock taken above even if the scan throws. The exception
            // then reaches Parse's catch.
            try
            {
                // The FBZ nodes are read once into an array, then used twice: for the local
                // connections here and again when looking for new sites below.
                var xmlfbzarray = xml.Root.Descendants("FBZ").ToArray();
                foreach (var rendezvousConnection in localconnections)
                {
                    Logging.Debug("Checking Local RCON: {0}", rendezvousConnection.Name);

                    //check if fbz exists
                    var xmlfbz = xmlfbzarray.FirstOrDefault(fbz => fbz.Attribute("ID").Value == rendezvousConnection.CenterID);

                    //fbz doesnt exists anymore, remove it
                    if(xmlfbz == null)
                    {
                        Logging.Debug("REMOVABLE FBZ/SshConnection: {0}", rendezvousConnection.Name);
                        // When this SSH connection is the connection's only one, the whole
                        // connection goes. The maintainer is removed with it only if no other
                        // connection in the view model has the same MaintainerId.
                        if (rendezvousConnection.SshConnections.Count() == 1)
                        {
                            if (vm.RendezvousConnections.Any(r => r != rendezvousConnection && r.MaintainerId == rendezvousConnection.MaintainerId))
                            {
                                remotechanges.Add(rendezvousConnection, SshChangeAction.Remove);
                            }
                            else
                            {
                                remotechanges.Add(new object[] { rendezvousConnection, rendezvousConnection.Maintainer }, SshChangeAction.Remove);
                            }
                        }
                        else
                        {
                            // Other SSH connections stay, so only the entry for this address and
                            // port is removed. The localconnections filter guarantees that First
                            // finds one.
                            var sshcon = rendezvousConnection.SshConnections.First(s => s.Address == sshConnection.Address && s.Port == sshConnection.Port);

                            remotechanges.Add(new object[] { rendezvousConnection, sshcon }, SshChangeAction.Remove);
                        }                    
                    }

                    else{
                        var sshcon = rendezvousConnection.SshConnections.First(s => s.Address == sshConnection.Address && s.Port == sshConnection.Port);
                        var xmlforwardingarray = xmlfbz.Descendants("FORWARDING").ToArray();
                        var removeableForwardings = new List<SshForwarding>();
                        //Search for removed forwardings
                        foreach (var sshForwarding in sshcon.Forwardings)
                        {
                            Logging.Debug("Checking Local sshForwarding: {0} {1} {2}",rendezvousConnection.Name, sshForwarding.CenterID, sshForwarding.RemotePort);

                            // Local forwardings are matched to XML nodes by the ID attribute
                            // against CenterID.
                            var xmlmatch = xmlforwardingarray.FirstOrDefault(xmlfw => xmlfw.Attribute("ID").Value == sshForwarding.CenterID);
                        
                            if (sshForwarding.IsSocks)
                            {
                                // A SOCKS forwarding also needs its port among the node's DYNAMIC
                                // values. Local TargetPort 1080 against DYNAMIC values 1081 and
                                // 1082 marks it for removal, even though the ID still matches.
                                if (xmlmatch == null || xmlmatch.Descendants("DYNAMIC").All(xmlsocks => uint.Parse(xmlsocks.Value) != sshForwarding.TargetPort))
                                {
                                    Logging.Debug("REMOVABLE SOCKS FORWARDING:  {0} {1} {2}",rendezvousConnection.Name, sshForwarding.CenterID, sshForwarding.TargetPort);
                                    remotechanges.Add(new object[] { rendezvousConnection, sshcon , sshForwarding }, SshChangeAction.Remove);
                                    removeableForwardings.Add(sshForwarding);
                                }
                            }
                            else if (xmlmatch == null)
                            {

                                // A non-SOCKS forwarding is removed only when its ID is gone. Its
                                // port and other values are applied by Parse instead.
                                Logging.Debug("REMOVABLE FORWARDING:  {0} {1} {2}", rendezvousConnection.Name, sshForwarding.CenterID, sshForwarding.RemotePort);
                                remotechanges.Add(new object[] { rendezvousConnection, sshcon, sshForwarding }, SshChangeAction.Remove);
                                removeableForwardings.Add(sshForwarding);
                            }
                        }
                    

                        //Search for new Forwardings or changes in SocksForwardings
                        foreach (var xmlforwarding in xmlforwardingarray)
                        {
                            var centerid = xmlforwarding.Attribute("ID");
                            Logging.Debug("Checking XML sshForwarding: {0}",centerid.Value);
                        
                            // Entries are excluded by CenterID, not by object. If port 1080 of
                            // center 7 is removable, a remaining port 1081 of center 7 is excluded
                            // too, so center 7 is handled as new below.
                            var matchingsshfw = sshcon.Forwardings.Where(
                                f => f.CenterID == centerid.Value &&
                                    removeableForwardings.All(rf => rf.CenterID != f.CenterID))
                            .ToArray();

                            //forwarding is new 
                            if (!matchingsshfw.Any())
                            {
                                Logging.Debug("NEW FORWARDING: {0}",centerid.Value);
                                // Candidates from FromXml that already exist with the same
                                // CenterID and TargetPort are skipped. In the case above only the
                                // genuinely new ports are added.
                                foreach (var newfw in SshForwarding.FromXml(xmlforwarding).Where(newfw => !sshcon.Forwardings.Any(fw => fw.CenterID == newfw.CenterID && fw.TargetPort == newfw.TargetPort)))
                                {
                                    Logging.Debug("Adding new Forwarding to Config: {0} {1} ({2})", newfw.CenterID, newfw.RemotePort, newfw.TargetPort);
                                    remotechanges.Add(new object[] { rendezvousConnection, sshcon, newfw }, SshChangeAction.Add);
                                }
                            }
                            else
                            {
                                //check if socks forwarding contains new ports
                                foreach (var dynamic in xmlforwarding.Descendants("DYNAMIC").ToArray())
                                {
                                    uint sport = uint.Parse(dynamic.Value);

                                    //fw isnt a socks in our list but in the xml it is
                                    var match = matchingsshfw.FirstOrDefault(fw => !fw.IsSocks && fw.CenterID == centerid.Value);
                                    // A non-SOCKS entry under an ID that now lists DYNAMIC ports
                                    // is replaced. It is removed once, guarded by
                                    // removeableForwardings, and one SOCKS entry is added per
                                    // DYNAMIC port.
                                    if (match != null)
                                    {
                                        Logging.Debug("Changing Forwarding to SOCKS");
                                        if (!removeableForwardings.Contains(match))
                                        {
                                            remotechanges.Add(new object[] { rendezvousConnection, sshcon, match }, SshChangeAction.Remove);
                                            removeableForwardings.Add(match);
                                        }

                                        // The replacement keeps the Command of the forwarding it
                                        // replaces.
                                        var newsocks = SshForwarding.FromXml(xmlforwarding).First(fw => fw.TargetPort == sport);
                                        newsocks.Command = match.Command;
                                        remotechanges.Add(new object[] { rendezvousConnection, sshcon, newsocks }, SshChangeAction.Add);
                                    }

                                    //socks port is not yet in the list, so add it
                                    else if(matchingsshfw.All(fw => fw.TargetPort != sport))
                                    {
                                        Logging.Debug("NEW SOCKS FORWARDING:  {0} {1} {2}", rendezvousConnection.Name, centerid.Value, sport);
                                        // The port is added only when no matched entry already
                                        // targets it. With local SOCKS 1080 and DYNAMIC values
                                        // 1080 and 1081, only 1081 is added.
                                        var newsocks = SshForwarding.FromXml(xmlforwarding).First(fw => fw.TargetPort == sport);
                                        remotechanges.Add(new object[] { rendezvousConnection, sshcon, newsocks }, SshChangeAction.Add);
                                    }
                                }
                            }
                        }
                    }
                }
            
            
                //check for new fbz or new Sshconnections
                var newrcons = new List<RendezvousConnection>();
                // An FBZ counts as new when none of this maintainer's local connections has its
                // ID. Another maintainer's connection may still carry that ID.
                foreach (var xmlfbz in xmlfbzarray)
                {
                    var xmlfbzid = xmlfbz.Attribute("ID").Value;
                    Logging.Debug("Checking XMLFBZ: {0}", xmlfbzid);
                    //we dont have this fbz
                    if (localconnections.All(rcon => rcon.CenterID != xmlfbzid))
                    {
                        Logging.Debug("NEW FBZ: {0}",xmlfbzid);
                        // The new SSH connection copies this connection's address and port and
                        // takes all forwardings from the site's FORWARDING nodes.
                        var ssh = new SshConnection(sshConnection.Address, sshConnection.Port);
                        foreach (var xmlForwardingNode in xmlfbz.Descendants("FORWARDING"))
                        {
                            foreach (var forwarding in SshForwarding.FromXml(xmlForwardingNode))
                            {
                                ssh.Forwardings.Add(forwarding);
                            }
                        }

                        var existingRcon =
                            vm.RendezvousConnections.FirstOrDefault(rcon => rcon.CenterID == xmlfbzid);
                        if (existingRcon == null)
                        {
                            // GetFreeRendezvousId is given the connections created earlier in this
                            // pass, since those are still only in remotechanges and not in the
                            // view model.
                            var rcon = new RendezvousConnection
                                                  {
                                                      ID = vm.GetFreeRendezvousId(newrcons),
                                                      Name = xmlfbz.Element("NAME").Value,
                                                      CenterID = xmlfbz.Attribute("ID").Value,
                                                      Maintainer = sshConnection.ParentConnection.Maintainer
                                                  };
                        
                            Logging.Debug("Adding a brand new FBZ: {0} ({1})", rcon.Name, rcon.CenterID);

                            rcon.SshConnections.Add(ssh);

                            remotechanges.Add(rcon, SshChangeAction.Add);
                            newrcons.Add(rcon);
                        }
                        else
                        {
                            Logging.Debug("Adding a new Sshconnection ({0}:{1}) to {2} ({3})", ssh.Address, ssh.Port, existingRcon.Name, existingRcon.CenterID);
                            // The rename happens at once, not through remotechanges. Only the new
                            // SSH connection is left to RaiseChanged.
                            existingRcon.Name = xmlfbz.Element("NAME").Value;
                            remotechanges.Add(new object[] { existingRcon, ssh }, SshChangeAction.Add);
                        }
                    }
                }

                // RaiseChanged is called once with every action from this pass, and only when
                // there is at least one.
                if (remotechanges.Count != 0)
                {
                    sshConnection.RaiseChanged(remotechanges);
                }
            }
            finally
            {
                // Locks are released here for every maintainer locked at the start, whether or not
                // any changes were raised.
                foreach (var maintainer in locked)
                {
                    XmlConfigurator.ReleaseLock(maintainer);
                }
            }
            Logging.Debug("Checking for Changes Done");
        }

       
    }
}
