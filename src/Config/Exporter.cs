/*
 * Writes one rendezvous connection to an XML config file rooted at "fbzconf", encrypting the SSH
 * key, L2TP passphrases, PSKs and host keys with a passphrase requested through PasswordNeeded.
 * Export runs first: it stores the known-hosts file and the passphrase args in fields that
 * GetHostKey and the part builders read later, then writes the shared "fuser" block. Whether an
 * Operator is set decides the rest: with an operator, one servicebox per SSH connection; otherwise
 * a maintainer "fbzs" block with L2TP entries, SSH forwardings and a shared "commands" list.
 * Nothing is written if the passphrase request is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using ReSI.Crypto;
using ReSI.L2TP;
using ReSI.Models;
using ReSI.SSH;

namespace ReSI.Config {
	internal class Exporter : IDisposable {
		/// <summary>
		/// Args from the latest PasswordNeeded request; its Passphrase keys every
		/// ConfigCrypto.Encrypt call here, so it must be set before the part builders or GetHostKey
		/// run.
		/// </summary>
		private PasswordNeededEventArgs _secret;
		/// <summary>
		/// Replaced on each Export call and read only by GetHostKey.
		/// </summary>
		private SshKnownHostsFile _knownHostsFile;

		public void Dispose() {
		}

		/// <summary>
		/// Raised once per Export; a handler supplies Passphrase or sets Cancel. With no
		/// subscriber, the default-constructed args are used as they are.
		/// </summary>
		public event PasswordNeededEventHandler PasswordNeeded;
		/// <summary>
		/// Returns false only on cancel and true after saving; errors from the document or from
		/// Save are not caught and reach the caller.
		/// </summary>
		public bool Export(string filename, RendezvousConnection rendezvousConnection, SshKnownHostsFile sshKnownHostsFile) {
			Logging.Debug("Exporting Config to : " + filename);

			_knownHostsFile = sshKnownHostsFile;
			// Must come before any element that calls Encrypt, since they all read
			// _secret.Passphrase.
			_secret = RaisePasswordNeeded();
			if(_secret.Cancel) {
				Logging.Debug("Cancelled Export");
				return false;
			}

			// erstelle neues XML-Dokument
			XmlDocument doc = new XmlDocument();
			XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
			doc.AppendChild(xmldecl);

			XmlElement rootNode = doc.CreateElement("fbzconf");
			rootNode.SetAttribute("version", "1.0");
			doc.AppendChild(rootNode);

			XmlElement fuserNode = doc.CreateElement("fuser");
			rootNode.AppendChild(fuserNode);

			XmlElement nameNode = doc.CreateElement("name");
			// Operator takes precedence over Maintainer for name, login, key and LDAP flag, so at
			// least one of them must be non-null.
			nameNode.InnerText = rendezvousConnection.Operator != null ? rendezvousConnection.Operator.Name : rendezvousConnection.Maintainer.Name;
			fuserNode.AppendChild(nameNode);

			XmlElement loginnameNode = doc.CreateElement("loginname");
			loginnameNode.InnerText = (rendezvousConnection.Operator != null ? rendezvousConnection.Operator.Loginname : rendezvousConnection.Maintainer.Loginname);
			fuserNode.AppendChild(loginnameNode);

			SshPrivateKey sshPrivateKey = (rendezvousConnection.Operator != null ? rendezvousConnection.Operator.PrivateKey : rendezvousConnection.Maintainer.PrivateKey);
			// The sshkey element is left out when there is no key or its clear text is empty.
			if(sshPrivateKey != null && !string.IsNullOrEmpty(sshPrivateKey.ClearKey)) {
				XmlElement sshKeyNode = doc.CreateElement("sshkey");
				sshKeyNode.InnerText = ConfigCrypto.Encrypt(sshPrivateKey.ClearKey, _secret.Passphrase);
				fuserNode.AppendChild(sshKeyNode);
			}

			// Read from Maintainer even when an Operator is set; L2tpPassphrase is dereferenced
			// unchecked, so it must be non-null whenever Maintainer is.
			if(rendezvousConnection.Maintainer != null && !string.IsNullOrEmpty(rendezvousConnection.Maintainer.L2tpPassphrase.ClearPassphrase)) {
				XmlElement l2tpNode = doc.CreateElement("l2tp");
				l2tpNode.InnerText = ConfigCrypto.Encrypt(rendezvousConnection.Maintainer.L2tpPassphrase.ClearPassphrase, _secret.Passphrase);
				fuserNode.AppendChild(l2tpNode);
			}

			bool isLdap = rendezvousConnection.Operator != null ? rendezvousConnection.Operator.IsLdap : rendezvousConnection.Maintainer.IsLdap;
			// Written only when true, so the text is always "True", the output of bool.ToString.
			if(isLdap) {
				XmlElement ldapNode = doc.CreateElement("ldap");
				ldapNode.InnerText = isLdap.ToString();
				fuserNode.AppendChild(ldapNode);
			}

			if(rendezvousConnection.Operator != null) {
				CreateOperatorPart(rootNode, doc, rendezvousConnection);
			} else {
				CreateMaintainerPart(rootNode, doc, rendezvousConnection);
			}

			// Overwrites any existing file at filename.
			doc.Save(filename);
			return true;
		}

		/// <summary>
		/// Emits one servicebox per SSH connection, each named after the rendezvous connection;
		/// hostkey appears only when known and sshport only for a non-default port.
		/// </summary>
		private void CreateOperatorPart(XmlElement rootNode, XmlDocument doc, RendezvousConnection rendezvousConnection) {
			XmlElement serviceboxesNode = doc.CreateElement("serviceboxes");
			rootNode.AppendChild(serviceboxesNode);

			foreach(var sshConnection in rendezvousConnection.SshConnections) {
				XmlElement serviceboxNode = doc.CreateElement("servicebox");
				serviceboxesNode.AppendChild(serviceboxNode);

				XmlElement serviceboxNameNode = doc.CreateElement("name");
				serviceboxNameNode.InnerText = rendezvousConnection.Name;
				serviceboxNode.AppendChild(serviceboxNameNode);

				XmlElement addrNode = doc.CreateElement("addr");
				addrNode.InnerText = sshConnection.Address;
				serviceboxNode.AppendChild(addrNode);

				string hostkey = GetHostKey(sshConnection.Address, sshConnection.Port);
				if(!string.IsNullOrEmpty(hostkey)) {
					XmlElement hostkeyNode = doc.CreateElement("hostkey");
					hostkeyNode.InnerText = hostkey;
					serviceboxNode.AppendChild(hostkeyNode);
				}

				if(sshConnection.Port != SshConnection.DefaultPort) {
					XmlElement portNode = doc.CreateElement("sshport");
					portNode.InnerText = sshConnection.Port.ToString(CultureInfo.InvariantCulture);
					serviceboxNode.AppendChild(portNode);
				}
			}
		}

		/// <summary>
		/// Builds a single fbz element keyed by the connection's CenterID, holding L2TP entries,
		/// then forwardings, then an optional noshellparsing flag; the commands list goes on the
		/// root instead.
		/// </summary>
		private void CreateMaintainerPart(XmlElement rootNode, XmlDocument doc, RendezvousConnection rendezvousConnection) {
			XmlElement fbzsNode = doc.CreateElement("fbzs");
			rootNode.AppendChild(fbzsNode);

			XmlElement fbzNode = doc.CreateElement("fbz");
			fbzNode.SetAttribute("id", rendezvousConnection.CenterID);
			fbzsNode.AppendChild(fbzNode);

			XmlElement nameNode = doc.CreateElement("name");
			nameNode.InnerText = rendezvousConnection.Name;
			fbzNode.AppendChild(nameNode);

			// Gathers commands from L2TP targets and SSH forwardings, duplicates included; they
			// are de-duplicated when the commands list is written.
			List<Command> exportedCommands = new List<Command>();

			foreach(L2tpConnection l2tpConnection in rendezvousConnection.L2tpConnections) {
				// Each target gets its own l2tp element that repeats the connection's id, addr and
				// psk. A connection with no targets produces one l2tp element with no id
				// attribute.
				if(l2tpConnection.Targets.Any()) {
					foreach(var target in l2tpConnection.Targets) {
						XmlElement fuNode = doc.CreateElement("l2tp");
						fuNode.SetAttribute("id", l2tpConnection.CenterID);
						fbzNode.AppendChild(fuNode);

						XmlElement targetaddrNode = doc.CreateElement("targetaddr");
						targetaddrNode.InnerText = target.Address;
						fuNode.AppendChild(targetaddrNode);

						XmlElement targetportNode = doc.CreateElement("targetport");
						targetportNode.InnerText = target.Port.ToString(CultureInfo.InvariantCulture);
						fuNode.AppendChild(targetportNode);

						XmlElement addrNode = doc.CreateElement("addr");
						addrNode.InnerText = l2tpConnection.Address;
						fuNode.AppendChild(addrNode);

						XmlElement targetNameNode = doc.CreateElement("name");
						// The name and fusername elements both carry target.Name.
						targetNameNode.AppendChild(doc.CreateCDataSection(target.Name));
						fuNode.AppendChild(targetNameNode);

						XmlElement fusernameNode = doc.CreateElement("fusername");
						fusernameNode.AppendChild(doc.CreateCDataSection(target.Name));
						fuNode.AppendChild(fusernameNode);

						XmlElement fuserdescNode = doc.CreateElement("fuserdesc");
						fuserdescNode.AppendChild(doc.CreateCDataSection(target.Description));
						fuNode.AppendChild(fuserdescNode);

						if(target.Command != null) {
							XmlElement commandNode = doc.CreateElement("command");
							commandNode.InnerText = target.Command.Name;
							fuNode.AppendChild(commandNode);

							if(target.AutostartCommand) {
								XmlElement autostartcommandNode = doc.CreateElement("autostartcommand");
								autostartcommandNode.InnerText = "true";
								fuNode.AppendChild(autostartcommandNode);
							}
							exportedCommands.Add(target.Command);
						}

						// Here psk is omitted when empty, unlike the no-target branch below.
						if(l2tpConnection.PSK != null && !string.IsNullOrEmpty(l2tpConnection.PSK.ClearPassphrase)) {
							XmlElement pskNode = doc.CreateElement("psk");
							pskNode.InnerText = ConfigCrypto.Encrypt(
								l2tpConnection.PSK.ClearPassphrase, _secret.Passphrase);
							fuNode.AppendChild(pskNode);
						}
					}
				} else {
					XmlElement fuNode = doc.CreateElement("l2tp");
					fbzNode.AppendChild(fuNode);

					XmlElement addrNode = doc.CreateElement("addr");
					addrNode.InnerText = l2tpConnection.Address;
					fuNode.AppendChild(addrNode);

					// Unlike the per-target branch, this one always writes "psk", empty for a
					// null or empty PSK.
					XmlElement pskNode = doc.CreateElement("psk");
					pskNode.InnerText =
						ConfigCrypto.Encrypt(l2tpConnection.PSK != null ? l2tpConnection.PSK.ClearPassphrase : null,
						                     _secret.Passphrase);
					fuNode.AppendChild(pskNode);
				}
			}

			// Set if any exported forwarding's connection has NoShellParsing; written once at fbz
			// level, not per forwarding.
			bool hasNoShellParsing = false;
			foreach(SshConnection sshConnection in rendezvousConnection.SshConnections) {
				// Duplicate CenterIDs are skipped only within one SSH connection. Example:
				// forwardings A (id 5), B (id 5) and C (id 7) give two forwarding elements, with
				// id 5 taking its fields from A; the same id under another connection is exported
				// again.
				List<string> exportedForwardIds = new List<string>();
				foreach(SshForwarding sshForwarding in sshConnection.Forwardings) {
					if(!exportedForwardIds.Contains(sshForwarding.CenterID)) {
						XmlElement sshNode = doc.CreateElement("forwarding");
						sshNode.SetAttribute("id", sshForwarding.CenterID);
						fbzNode.AppendChild(sshNode);

						XmlElement portNode = doc.CreateElement("port");
						portNode.InnerText = sshForwarding.RemotePort.ToString(CultureInfo.InvariantCulture);
						sshNode.AppendChild(portNode);

						XmlElement addrNode = doc.CreateElement("addr");
						addrNode.InnerText = sshConnection.Address;
						sshNode.AppendChild(addrNode);

						XmlElement forwardingNameNode = doc.CreateElement("name");
						forwardingNameNode.AppendChild(doc.CreateCDataSection(sshForwarding.FuserName));
						sshNode.AppendChild(forwardingNameNode);

						XmlElement descNode = doc.CreateElement("fuserdesc");
						descNode.AppendChild(doc.CreateCDataSection(sshForwarding.FuserDescription));
						sshNode.AppendChild(descNode);

						// Looked up again for each exported forwarding, so every forwarding of a
						// connection carries its own copy of the encrypted key.
						string hostkey = GetHostKey(sshConnection.Address, sshConnection.Port);
						if(!string.IsNullOrEmpty(hostkey)) {
							XmlElement hostkeyNode = doc.CreateElement("hostkey");
							hostkeyNode.InnerText = hostkey;
							sshNode.AppendChild(hostkeyNode);
						}

						// remoteaddr is written only when it differs from the default bind
						// address.
						if(sshForwarding.RemoteBound != SshConnection.DefaultRemoteBound) {
							XmlElement remoteAddrNode = doc.CreateElement("remoteaddr");
							remoteAddrNode.InnerText = sshForwarding.RemoteBound;
							sshNode.AppendChild(remoteAddrNode);
						}

						if(sshForwarding.Command != null) {
							XmlElement commandNode = doc.CreateElement("command");
							commandNode.InnerText = sshForwarding.Command.Name;
							sshNode.AppendChild(commandNode);

							if(sshForwarding.AutostartCommand) {
								XmlElement autostartCommandNode = doc.CreateElement("autostartcommand");
								autostartCommandNode.InnerText = "true";
								sshNode.AppendChild(autostartCommandNode);
							}

							exportedCommands.Add(sshForwarding.Command);
						}

						if(sshConnection.NoShellParsing) {
							hasNoShellParsing = true;
						}

						if(sshConnection.Port != SshConnection.DefaultPort) {
							XmlElement sshPortNode = doc.CreateElement("sshport");
							sshPortNode.InnerText = sshConnection.Port.ToString(CultureInfo.InvariantCulture);
							sshNode.AppendChild(sshPortNode);
						}

						// S7 forwardings also record their local bind address and port.
						if(sshForwarding.IsS7) {
							XmlElement localBoundNode = doc.CreateElement("s7addr");
							localBoundNode.InnerText = sshForwarding.LocalBound;
							sshNode.AppendChild(localBoundNode);

							XmlElement localPortNode = doc.CreateElement("s7port");
							localPortNode.InnerText = sshForwarding.LocalPort.ToString(CultureInfo.InvariantCulture);
							sshNode.AppendChild(localPortNode);
						}

						if(!String.IsNullOrEmpty(sshForwarding.TargetAddr)) {
							XmlElement targetAddrNode = doc.CreateElement("targetaddr");
							targetAddrNode.InnerText = sshForwarding.TargetAddr;
							sshNode.AppendChild(targetAddrNode);
						}

						// Collects the TargetPort of every SOCKS forwarding on this connection
						// with the same CenterID, because those duplicates are otherwise skipped.
						// Example: SOCKS forwardings with id 5 on ports 1080 and 1081 yield one
						// forwarding element with two dynamic children; non-SOCKS forwardings with
						// id 5 are left out.
						if(sshForwarding.IsSocks) {
							foreach(var fw in sshConnection.Forwardings.Where(fw => fw.CenterID == sshForwarding.CenterID && fw.IsSocks)) {
								XmlElement targetBound = doc.CreateElement("dynamic");
								targetBound.InnerText = fw.TargetPort.ToString(CultureInfo.InvariantCulture);
								sshNode.AppendChild(targetBound);
							}
						}

						// Recorded after writing, so later forwardings with this id are skipped.
						exportedForwardIds.Add(sshForwarding.CenterID);
					}
				}
			}

			if(hasNoShellParsing) {
				XmlElement noShellParsingNode = doc.CreateElement("noshellparsing");
				noShellParsingNode.InnerText = "true";
				fbzNode.AppendChild(noShellParsingNode);
			}

			// The commands element is added only if some target or forwarding referenced a
			// command, and it is appended to the root after fbzs.
			if(exportedCommands.Any()) {
				XmlElement confNode = doc.CreateElement("commands");

				// Distinct uses Command's default equality, which compares references unless
				// Command overrides Equals; each kept command becomes one entry whose id is its
				// Name.
				foreach(var exportedCommand in exportedCommands.Distinct()) {
					XmlElement elemNode = doc.CreateElement("command");
					elemNode.SetAttribute("id", exportedCommand.Name);
					XmlElement fileNode = doc.CreateElement("filename");
					fileNode.InnerText = exportedCommand.FileName;
					elemNode.AppendChild(fileNode);
					XmlElement argsNode = doc.CreateElement("arguments");
					argsNode.InnerText = exportedCommand.Arguments;
					elemNode.AppendChild(argsNode);
					confNode.AppendChild(elemNode);
				}
				rootNode.AppendChild(confNode);
			}
		}

		private string GetHostKey(string address, int port) {
			string hostname = address;
			if(port != SshConnection.DefaultPort) {
				hostname = string.Format("[{0}]:{1}", hostname, port);
			}

			// Uses the first matching entry; later entries for the same host are ignored.
			var sshKnownHostsFileEntry = _knownHostsFile.KnownHostsEntries.FirstOrDefault(k => k.Hostnames.Contains(hostname));
			if(sshKnownHostsFileEntry == null) {
				return "";
			}
			return ConfigCrypto.Encrypt(sshKnownHostsFileEntry.KeyType + " " + sshKnownHostsFileEntry.Key, _secret.Passphrase);
		}

		/// <summary>
		/// Builds fresh args on each call, so Cancel and Passphrase from an earlier export do not
		/// carry over.
		/// </summary>
		private PasswordNeededEventArgs RaisePasswordNeeded() {
			PasswordNeededEventArgs e = new PasswordNeededEventArgs();
			if(PasswordNeeded != null) {
				PasswordNeeded(this, e);
			}
			return e;
		}

		public delegate void PasswordNeededEventHandler(object sender, PasswordNeededEventArgs e);
	}
}
