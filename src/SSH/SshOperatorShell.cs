using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using ReSI.Models;
using ReSI_Resources.Properties;

namespace ReSI.SSH
{
    /// <summary>
    /// Reads the rendezvous server's "storage" document for an operator connection into the
    /// connection's ServiceBox: its sites (FBZ), their maintainers (Fuser) and their forwardings.
    /// </summary>
    public class SshOperatorShell
    {
        /// <summary>
        /// Called at connect and by the operator timer. A failure is logged and, like a failed
        /// maintainer parse, stops the connection.
        /// </summary>
        public static void Parse(SshConnection sshConnection)
        {
            try
            {
                Logging.Debug("ParseOperatorXmlShell");

                if (!sshConnection.SshClient.IsConnected)
                {
                    Logging.Debug("Not connected, returning...");
                    return;
                }

                XDocument xml = sshConnection.GetStorageXml();

                if (xml == null || xml.Root == null)
                {
                    if (!sshConnection.IsConnected || sshConnection.SshClient == null)
                        return;

                    Logging.Error(string.Format(Resources.UnableToGetXmlData, "Storage"));
                    sshConnection.Stop();
                    return;
                }

                // The sites are bound to the operator view, so they are changed on the UI thread.
                if (Application.Current == null || Application.Current.Dispatcher.CheckAccess())
                    Parse(sshConnection.ServiceBox, xml);
                else
                    Application.Current.Dispatcher.Invoke(new Action(() => Parse(sshConnection.ServiceBox, xml)), DispatcherPriority.Normal);
            }
            catch (Exception ex)
            {
                // At connect (not yet connected) the error ends the start, as the maintainer's
                // initial parse does.
                if (!sshConnection.IsConnected)
                    throw;

                Logging.Error(ex);
                sshConnection.Stop();
            }
        }

        /// <summary>
        /// Applies a storage document to the box. Sites, forwardings and maintainers are matched by
        /// their ID and updated in place, so the operator view keeps its rows; those gone from the
        /// document are removed.
        /// </summary>
        public static void Parse(ServiceBox serviceBox, XDocument xml)
        {
            // Dates are Unix time from version 1.1 on, as in the other lists.
            var unixTime = SshApiVersion.FromXml(xml, "STORAGE") >= ApiVersion.V1;
            var fbznodes = xml.Root.Elements("FBZ").ToList();

            foreach (var fbz in serviceBox.Fbzs.Where(f => fbznodes.All(n => (int) n.Attribute("ID") != f.ID)).ToList())
                serviceBox.Fbzs.Remove(fbz);

            foreach (var fbznode in fbznodes)
            {
                var id = (int) fbznode.Attribute("ID");
                var fbz = serviceBox.Fbzs.FirstOrDefault(f => f.ID == id);
                if (fbz == null)
                {
                    fbz = new FBZ { ID = id };
                    serviceBox.Fbzs.Add(fbz);
                }

                fbz.Name = fbznode.GetStringFromXml("NAME");
                fbz.Description = fbznode.GetStringFromXml("DESCRIPTION");
                fbz.IsConnected = GetBool(fbznode, "CONNECTED") == true;
                // A site without a running session has no DEADLINE.
                fbz.Deadline = fbznode.Element("DEADLINE") != null ? fbznode.GetDateTimeFromXml("DEADLINE", unixTime) : (DateTime?) null;

                var fusernodes = fbznode.Elements("FUSER").ToList();
                foreach (var fuser in fbz.Fusers.Where(f => fusernodes.All(n => n.Attribute("ID").Value != f.CenterID)).ToList())
                    fbz.Fusers.Remove(fuser);

                foreach (var fusernode in fusernodes)
                {
                    var fuser = fbz.Fusers.FirstOrDefault(f => f.CenterID == fusernode.Attribute("ID").Value);
                    if (fuser == null)
                    {
                        fuser = new Fuser { CenterID = fusernode.Attribute("ID").Value, Maintainer = new Maintainer() };
                        fbz.Fusers.Add(fuser);
                    }
                    fuser.Maintainer.Name = fusernode.GetStringFromXml("NAME");
                    fuser.IsConnected = GetBool(fusernode, "CONNECTED");
                }

                var forwardingnodes = fbznode.Elements("FORWARDING").ToList();
                foreach (var forwarding in fbz.Forwardings.Where(f => forwardingnodes.All(n => n.Attribute("ID").Value != f.CenterID)).ToList())
                    fbz.Forwardings.Remove(forwarding);

                foreach (var forwardingnode in forwardingnodes)
                    ParseForwarding(fbz, forwardingnode);
            }
        }

        private static void ParseForwarding(FBZ fbz, XElement forwardingnode)
        {
            var centerid = forwardingnode.Attribute("ID").Value;
            var forwarding = fbz.Forwardings.FirstOrDefault(f => f.CenterID == centerid);
            if (forwarding == null)
            {
                // The operator's live view tunnels from loopback to the forwarding's VNC port.
                forwarding = new SshForwarding
                    {
                        CenterID = centerid,
                        LocalBound = SshConnection.DefaultRemoteBound,
                        RemoteBound = SshConnection.DefaultRemoteBound
                    };
                fbz.Forwardings.Add(forwarding);
            }

            forwarding.Name = forwardingnode.GetStringFromXml("NAME");
            forwarding.FuserName = forwardingnode.Element("FUSERNAME") != null ? forwardingnode.GetStringFromXml("FUSERNAME") : forwarding.Name;
            forwarding.Description = forwardingnode.GetStringFromXml("FUSERDESC");
            forwarding.FuserDescription = forwarding.Description;
            forwarding.RemotePort = (uint) forwardingnode.GetUInt64FromXml("PORT");
            forwarding.RemoteStatus = GetBool(forwardingnode, "OPEN");
            forwarding.Recording = GetBool(forwardingnode, "RECORDING");
            forwarding.Share = forwardingnode.Element("SHARE") != null ? forwardingnode.GetStringFromXml("SHARE") : null;
            forwarding.Shared = !string.IsNullOrEmpty(forwarding.Share);
            forwarding.VncPort = forwardingnode.Element("VNCPORT") != null ? (uint?) forwardingnode.GetUInt64FromXml("VNCPORT") : null;
            forwarding.AccessControlAvailable = GetBool(forwardingnode, "ACCESSCONTROL") == true;

            // Access is kept per forwarding; the maintainer is the site's one with the same ID.
            var fusernodes = forwardingnode.Elements("FUSER")
                .Where(n => fbz.Fusers.Any(f => f.CenterID == n.Attribute("ID").Value)).ToList();
            foreach (var fuser in forwarding.AccessControl.Where(f => fusernodes.All(n => n.Attribute("ID").Value != f.CenterID)).ToList())
                forwarding.AccessControl.Remove(fuser);

            foreach (var fusernode in fusernodes)
            {
                var fuser = forwarding.AccessControl.FirstOrDefault(f => f.CenterID == fusernode.Attribute("ID").Value);
                if (fuser == null)
                {
                    fuser = new Fuser
                        {
                            CenterID = fusernode.Attribute("ID").Value,
                            Maintainer = fbz.Fusers.First(f => f.CenterID == fusernode.Attribute("ID").Value).Maintainer
                        };
                    forwarding.AccessControl.Add(fuser);
                }
                fuser.Access = fusernode.GetStringFromXml("ACCESS");
            }
        }

        /// <summary>
        /// "true"/"false" of the named child; null when it is missing.
        /// </summary>
        private static bool? GetBool(XElement element, string name)
        {
            var node = element.Element(name);
            return node != null ? bool.Parse(node.Value) : (bool?) null;
        }
    }
}
