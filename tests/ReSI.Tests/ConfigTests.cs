/*
 * Exercises the config store and the site exchange end to end. Each test builds a model through
 * MainWindowViewModel, saves or exports it with XmlConfigurator or Exporter, then reads it back
 * with Load or Importer and checks both the data and which password each secret is encrypted
 * under. The constructor switches read-only mode off and sets a known config password, and Dispose
 * puts back the earlier values, because both are process-wide. The AppState collection keeps these
 * tests from running in parallel with other tests in that collection. The helpers repeat the
 * window's own steps: NewConfig builds a typical config, AutoSave wires the same save-on-change
 * rule, and Load attaches and then resolves after loading.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Linq;
using ReSI.Config;
using ReSI.Configurators;
using ReSI.Crypto;
using ReSI.L2TP;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using ReSI.Views;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// The config store and .resi files as MainWindow uses them: XmlConfigurator, ConfigCrypto,
    /// Importer, Exporter and MainWindowViewModel.
    /// </summary>
    [Collection("AppState")]
    public class ConfigTests : TempAppFolder
    {
        /// <summary>
        /// The RESI_READONLY variable and the static config password are captured before the
        /// constructor changes them, so Dispose can put both back.
        /// </summary>
        private readonly string _oldReadOnly = Environment.GetEnvironmentVariable("RESI_READONLY");
        private readonly SecureString _oldConfigPassword = MainWindow.ConfigPassword;

        public ConfigTests()
        {
            // In read-only mode SaveConfig leaves the model dirty (see the Dirty test), so each
            // test starts with the mode off.
            AppEnvironment.SetReadonly(false);
            SetConfigPassword("config password");
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("RESI_READONLY", _oldReadOnly);
            // ConfigPassword is static, so it is set with a null target.
            typeof(MainWindow).GetProperty("ConfigPassword").SetValue(null, _oldConfigPassword);
            base.Dispose();
        }

        #region Helpers

        private static void SetConfigPassword(string password)
        {
            // Secrets encrypted from now on use this password, while values already encrypted keep
            // the old one; the tests switch passwords this way to provoke wrong-password failures.
            typeof(MainWindow).GetProperty("ConfigPassword").SetValue(null, ConfigCrypto.ToSecureString(password));
        }

        /// <summary>
        /// A config as the user builds it: a maintainer, and a site with an L2TP connection whose
        /// target starts the RDP command.
        /// </summary>
        private static MainWindowViewModel NewConfig()
        {
            var vm = new MainWindowViewModel { ClearKey = Guid.NewGuid().ToString() };
            // Attached before any command is added, so the model follows the command list from the
            // start; removing a command later clears the target that used it (see ManageCommands).
            vm.AttachToCommandsChanges();
            // The RDP arguments carry the %HOST% and %PORT% placeholders that Command.Start fills
            // in for each target.
            var rdp = new Command(vm.GetFreeCommandId(), "RDP", "mstsc", "/v:%HOST%:%PORT%");
            vm.Commands.Add(rdp);
            var maintainer = new Maintainer { ID = vm.GetFreeMaintainerId(), Name = "Fritz", Loginname = "fritz" };
            maintainer.L2tpPassphrase.ClearPassphrase = "l2tp secret";
            vm.Maintainers.Add(maintainer);
            // The export writes CenterID "42" as the fbz id attribute, and the maintainer link
            // travels as MaintainerId until ResolveIds restores it on load.
            var rcon = new RendezvousConnection { ID = vm.GetFreeRendezvousId(), Name = "Plant", CenterID = "42", Maintainer = maintainer };
            var l2tp = new L2tpConnection { ID = 0, Address = "vpn.example.org", PSK = new L2tpPsk { ClearPassphrase = "psk" } };
            l2tp.Name = "Plant-L2TP-0-0";
            // The target holds the RDP object itself, and the export names the command by its
            // name, "RDP", in the commands element.
            l2tp.Targets.Add(new L2tpTarget { Address = "10.0.0.5", Port = 3389, Name = "HMI", Command = rdp });
            rcon.L2tpConnections.Add(l2tp);
            vm.RendezvousConnections.Add(rcon);
            return vm;
        }

        private string Export(RendezvousConnection rcon, string password)
        {
            // Every export goes to the same file in the temporary root, so a second export in one
            // test replaces the first.
            string file = Path.Combine(Root, "Plant.resi");
            using (var exporter = new Exporter())
            {
                // The exporter asks for its password through this event, and the secrets in the
                // file are encrypted under what is supplied here, not under the config password.
                exporter.PasswordNeeded += (s, e) => e.Passphrase = ConfigCrypto.ToSecureString(password);
                Assert.True(exporter.Export(file, rcon, null));
            }
            return file;
        }

        private static void Import(string file, MainWindowViewModel vm, string password, Action<AlreadyExistsEventArgs> answer = null)
        {
            using (var importer = new Importer())
            {
                importer.PasswordNeeded += (s, e) => e.Passphrase = ConfigCrypto.ToSecureString(password);
                // Callers that import into a model already holding the exported names must pass
                // answer, because this handler calls it for every clash the importer reports.
                importer.AlreadyExists += (s, e) => answer(e);
                importer.Import(file, vm);
            }
        }

        /// <summary>
        /// What MainWindow.viewModel_ObjectChanged does on every change of the model.
        /// </summary>
        private static void AutoSave(MainWindowViewModel vm)
        {
            vm.ObjectChanged += (s, e) =>
            {
                // Saving only when dirty keeps events without a real change from rewriting the
                // file; no test sets AutoSave, so they rely on it being on in a new model.
                if (vm.AutoSave && XmlConfigurator.IsConfigDirty(vm))
                    XmlConfigurator.SaveConfig(vm);
            };
        }

        /// <summary>
        /// What MainWindow.LoadDataContext does with a loaded config.
        /// </summary>
        private static MainWindowViewModel Load()
        {
            // Throws FileNotFoundException while no config has been saved in the temporary folder.
            var vm = XmlConfigurator.LoadConfig<MainWindowViewModel>();
            vm.AttachToCommandsChanges();
            // Loaded roles and targets hold only IDs until this call links them to the loaded
            // maintainers and commands, and it runs after attaching, as in the window.
            vm.ResolveIds();
            return vm;
        }

        #endregion

        #region Jobs

        [Fact]
        public void FirstStart_NewConfigIsSavedAndUnlocksWithItsPassword()
        {
            // The fresh temporary folder holds no config yet, which is what a first start sees.
            Assert.Throws<FileNotFoundException>(() => XmlConfigurator.LoadConfig<MainWindowViewModel>());
            var vm = new MainWindowViewModel { ClearKey = Guid.NewGuid().ToString() };
            XmlConfigurator.SaveConfig(vm);

            MainWindowViewModel loaded = Load();

            Assert.Equal(vm.ClearKey, loaded.ClearKey);
            SetConfigPassword("wrong");
            // ClearKey is decrypted with the current config password on each read, so after a
            // password change the same loaded object can no longer give it.
            Assert.Throws<CryptographicException>(() => loaded.ClearKey);
        }

        [Fact]
        public void Export_WritesTheSiteWithSecretsUnderTheExportPassword()
        {
            MainWindowViewModel vm = NewConfig();

            XElement root = XDocument.Load(Export(vm.RendezvousConnections[0], "export password")).Root;

            var export = ConfigCrypto.ToSecureString("export password");
            Assert.Equal("Fritz", (string)root.Element("fuser").Element("name"));
            // Decrypting with the config password must fail, so the receiver needs the export
            // password and never the sender's config password.
            Assert.Equal("l2tp secret", ConfigCrypto.Decrypt((string)root.Element("fuser").Element("l2tp"), export, true));
            Assert.Throws<CryptographicException>(() => ConfigCrypto.Decrypt((string)root.Element("fuser").Element("l2tp"), MainWindow.ConfigPassword, true));
            XElement fbz = root.Element("fbzs").Element("fbz");
            // The site's CenterID, not its ID or its name, becomes the fbz id.
            Assert.Equal("42", (string)fbz.Attribute("id"));
            Assert.Equal("3389", (string)fbz.Element("l2tp").Element("targetport"));
            Assert.Equal("psk", ConfigCrypto.Decrypt((string)fbz.Element("l2tp").Element("psk"), export, true));
            // Commands are keyed in the file by name.
            Assert.Equal("RDP", (string)root.Element("commands").Element("command").Attribute("id"));
        }

        [Fact]
        public void Import_AddsRoleSiteAndCommandsWithSecretsUnderTheConfigPassword()
        {
            RendezvousConnection site = NewConfig().RendezvousConnections[0];
            // The second target has no command, which shows that targets keep their order through
            // the exchange and that a target without a command adds no command.
            site.L2tpConnections[0].Targets.Add(new L2tpTarget { Address = "10.0.0.6", Port = 5900, Name = "Panel" });
            string file = Export(site, "export password");
            // Changing the config password before import shows that imported secrets are
            // re-encrypted under the receiver's password.
            SetConfigPassword("other installation");
            var vm = new MainWindowViewModel();

            Import(file, vm, "export password");

            Maintainer maintainer = Assert.Single(vm.Maintainers);
            Assert.Equal("fritz", maintainer.Loginname);
            // The stored Passphrase is cipher text, and decrypting it with the receiver's password
            // returns the original secret.
            Assert.Equal("l2tp secret", ConfigCrypto.Decrypt(maintainer.L2tpPassphrase.Passphrase, ConfigCrypto.ToSecureString("other installation"), true));
            RendezvousConnection rcon = Assert.Single(vm.RendezvousConnections);
            Assert.Equal("Plant", rcon.Name);
            // The site links to the imported maintainer by the ID the importer gave it.
            Assert.Equal(maintainer.ID, rcon.MaintainerId);
            L2tpConnection l2tp = Assert.Single(rcon.L2tpConnections);
            Assert.Equal("psk", l2tp.PSK.ClearPassphrase);
            Assert.Equal(new[] { "HMI", "Panel" }, l2tp.Targets.Select(t => t.Name));
            Assert.Equal("/v:%HOST%:%PORT%", l2tp.Targets[0].Command.Arguments);
            // The command is added once, and the target refers to that same object.
            Assert.Same(l2tp.Targets[0].Command, Assert.Single(vm.Commands));
        }

        [Fact]
        public void RemoveSite_IsAutoSavedAndGoneAfterRestart()
        {
            MainWindowViewModel vm = NewConfig();
            XmlConfigurator.SaveConfig(vm);
            // Saved before AutoSave is wired, so the config starts clean and only the removal
            // triggers a save.
            AutoSave(vm);

            RendezvousConnection rcon = vm.RendezvousConnections[0];
            vm.RendezvousConnections.Remove(rcon);
            // The removal raises ObjectChanged and so saves; the asserts below check that Dispose
            // afterwards leaves the removed object's data readable.
            rcon.Dispose();

            // A fresh load from disk proves the removal reached the saved file without an explicit
            // save.
            Assert.Empty(Load().RendezvousConnections);
            Assert.Equal("Plant", rcon.Name);
            Assert.Equal("Fritz", rcon.Maintainer.Name);
        }

        [Fact]
        public void ForgetConfigPassword_NextStartAsksForIt()
        {
            // Settings.Default is shared by the whole process, so the stored value is put back in
            // finally even when an assert fails.
            string saved = Properties.Settings.Default.ConfigPassword;
            try
            {
                Properties.Settings.Default.ConfigPassword = "c2F2ZWQ=";
                // A non-empty saved password means the next start need not ask.
                Assert.False(MainWindowViewModel.AskPassword());

                // MainWindow.RemoveConfigPassword
                Properties.Settings.Default.ConfigPassword = "";
                // An empty value is what removing the password leaves, and then AskPassword
                // reports that the user must be asked.
                Assert.True(MainWindowViewModel.AskPassword());
            }
            finally
            {
                Properties.Settings.Default.ConfigPassword = saved;
            }
        }

        [Fact]
        public void ForgetRemembered_ClearedListsAreAutoSaved()
        {
            MainWindowViewModel vm = NewConfig();
            var op = new Operator { ID = vm.GetFreeOperatorId(), Name = "Olga" };
            op.RememberedFbzList.Add(new RememberedFbz { FbzId = 7, RconId = 0, Record = true });
            op.RememberedRecordingFbzList.Add(new RememberedFbz { RconId = 0, ForwardingId = "3", Checksum = "ab" });
            vm.Operators.Add(op);
            vm.Maintainers[0].RememberedRecordingFbzList.Add(new RememberedFbz { RconId = 0, ForwardingId = "3" });
            XmlConfigurator.SaveConfig(vm);
            // The Record flag survives a save, so the lists were really written and the emptiness
            // checked later comes from the clears.
            Assert.True(Load().Operators[0].RememberedFbzList[0].Record);
            AutoSave(vm);

            // The steps of MainWindow.DeleteRemembered_Click.
            op.RememberedFbzList.Clear();
            op.RememberedRecordingFbzList.Clear();
            vm.Maintainers[0].RememberedRecordingFbzList.Clear();

            // Each Clear raises its own change, so all three lists reach the file without a save
            // call.
            MainWindowViewModel loaded = Load();
            Assert.Empty(loaded.Operators[0].RememberedFbzList);
            Assert.Empty(loaded.Operators[0].RememberedRecordingFbzList);
            Assert.Empty(loaded.Maintainers[0].RememberedRecordingFbzList);
        }

        [Fact]
        public void EditRole_ChangesAreEncryptedAndAutoSaved()
        {
            MainWindowViewModel vm = NewConfig();
            XmlConfigurator.SaveConfig(vm);
            AutoSave(vm);

            // What RoleWindow.SaveButton_Click writes into the role.
            Maintainer maintainer = vm.Maintainers[0];
            // Each property change raises ObjectChanged and triggers its own save.
            maintainer.IsLdap = true;
            maintainer.L2tpPassphrase.ClearPassphrase = "new l2tp secret";

            Maintainer loaded = Load().Maintainers[0];
            Assert.True(loaded.IsLdap);
            Assert.Equal("new l2tp secret", loaded.L2tpPassphrase.ClearPassphrase);
            // The stored value differs from the clear text, while ClearPassphrase decrypts it with
            // the config password.
            Assert.NotEqual("new l2tp secret", loaded.L2tpPassphrase.Passphrase);
        }

        [Fact]
        public void ManageCommands_AllCommandsAndTargetsFollow()
        {
            MainWindowViewModel vm = NewConfig();
            L2tpTarget target = vm.RendezvousConnections[0].L2tpConnections[0].Targets[0];

            // CommandList.AddButton_Click
            var vnc = new Command(vm.GetFreeCommandId());
            vm.Commands.Add(vnc);
            // Beside RDP's ID the next free one is 1, and AllCommands picks the command up because
            // NewConfig attached the model to command changes.
            Assert.Equal(1, vnc.ID);
            Assert.Contains(vnc, vm.AllCommands);

            // CommandList.RemoveButton_Click removes the command a target uses.
            Command rdp = vm.Commands[0];
            vm.Commands.Remove(rdp);
            Assert.DoesNotContain(rdp, vm.AllCommands);
            // Removing the command clears both the object reference and the stored ID of the
            // target that used it.
            Assert.Null(target.Command);
            Assert.Null(target.CommandId);
        }

        #endregion

        #region Rules

        [Fact]
        public void Import_WrongPasswordThrowsAndAddsNothing()
        {
            string file = Export(NewConfig().RendezvousConnections[0], "export password");
            var vm = new MainWindowViewModel();

            // The failing import leaves the model without any role or site.
            Assert.Throws<CryptographicException>(() => Import(file, vm, "wrong"));

            Assert.Empty(vm.Maintainers);
            Assert.Empty(vm.RendezvousConnections);
        }

        [Fact]
        public void Import_NameClash_RenameSkipOrAbort()
        {
            MainWindowViewModel vm = NewConfig();
            string file = Export(vm.RendezvousConnections[0], "pw");

            // Rename gives each clashing copy the first free suffix: the role and site names are
            // taken, so the copies get -0.
            Import(file, vm, "pw", e => e.Rename = true);
            Assert.Equal(new[] { "Fritz", "Fritz-0" }, vm.Maintainers.Select(m => m.Name));
            Assert.Equal(new[] { "Plant", "Plant-0" }, vm.RendezvousConnections.Select(r => r.Name));

            // The role is renamed, the site declined: the role comes, the site does not.
            Import(file, vm, "pw", e => { e.Rename = e.What == "Role"; e.DoImport = e.What == "Role"; });
            // The name and its -0 form are both taken now, so the renamed role gets -1, and the
            // declined site adds nothing.
            Assert.Equal(new[] { "Fritz", "Fritz-0", "Fritz-1" }, vm.Maintainers.Select(m => m.Name));
            Assert.Equal(2, vm.RendezvousConnections.Count);

            // Declining the role aborts the whole import.
            Import(file, vm, "pw", e => e.DoImport = false);
            // The counts from the previous step stay unchanged, so neither a role nor a site was
            // added.
            Assert.Equal(3, vm.Maintainers.Count);
            Assert.Equal(2, vm.RendezvousConnections.Count);
        }

        [Fact]
        public void ExportImport_L2tpWithoutTargetsOrPsk_AndAnElementWithSeveralTargetPorts()
        {
            RendezvousConnection site = NewConfig().RendezvousConnections[0];
            site.L2tpConnections[0].Targets.RemoveAt(0);
            site.L2tpConnections[0].PSK = null;
            // With its only target removed and no PSK, the connection still exports (Export
            // asserts success) and writes no targetport element.
            Assert.Null(XDocument.Load(Export(site, "pw")).Root.Element("fbzs").Element("fbz").Element("l2tp").Element("targetport"));

            string file = Export(NewConfig().RendezvousConnections[0], "pw");
            XDocument doc = XDocument.Load(file);
            // A second targetport is added by hand, and the importer makes one target per element
            // in file order, 3389 then 5900.
            doc.Root.Element("fbzs").Element("fbz").Element("l2tp").Element("targetport").AddAfterSelf(new XElement("targetport", "5900"));
            doc.Save(file);
            var vm = new MainWindowViewModel();
            Import(file, vm, "pw");
            Assert.Equal(new uint[] { 3389, 5900 }, vm.RendezvousConnections.Single().L2tpConnections.Single().Targets.Select(t => t.Port));
        }

        [Fact]
        public void Reload_IdsResolveToTheLoadedRolesAndCommands()
        {
            MainWindowViewModel vm = NewConfig();
            RendezvousConnection rcon = vm.RendezvousConnections[0];
            XmlConfigurator.SaveConfig(vm);

            MainWindowViewModel loaded = Load();

            RendezvousConnection loadedRcon = loaded.RendezvousConnections[0];
            // ResolveIds links the site to the loaded maintainer object itself.
            Assert.Same(loaded.Maintainers[0], loadedRcon.Maintainer);
            // No operator was set, so that link stays null.
            Assert.Null(loadedRcon.Operator);
            Assert.Same(loaded.Commands[0], loadedRcon.L2tpConnections[0].Targets[0].Command);
            // MainWindow.AskSaveConfigAndClose finds the saved sites in the loaded config.
            Assert.Contains(rcon, loaded.RendezvousConnections);
            Assert.DoesNotContain(new RendezvousConnection { ID = 9 }, loaded.RendezvousConnections);
        }

        [Fact]
        public void Dirty_FollowsChangesAndSavesButNotInReadOnlyMode()
        {
            MainWindowViewModel vm = NewConfig();
            // A model that has never been saved counts as dirty.
            Assert.True(XmlConfigurator.IsConfigDirty(vm));
            XmlConfigurator.SaveConfig(vm);
            Assert.False(XmlConfigurator.IsConfigDirty(vm));
            int changes = 0;
            vm.ObjectChanged += (s, e) => changes++;

            // A change deep in the tree, a target's port, reaches the view model's ObjectChanged.
            vm.RendezvousConnections[0].L2tpConnections[0].Targets[0].Port = 5900;

            Assert.True(changes > 0);
            Assert.True(XmlConfigurator.IsConfigDirty(vm));
            AppEnvironment.SetReadonly(true);
            // In read-only mode SaveConfig writes nothing, so the model stays dirty, and the next
            // test's constructor turns the mode off again.
            XmlConfigurator.SaveConfig(vm);
            Assert.True(XmlConfigurator.IsConfigDirty(vm));
        }

        [Fact]
        public void Lock_IsPerObjectAndReentrantOnItsThread()
        {
            var vm = new MainWindowViewModel();
            var maintainer = new Maintainer();
            Assert.True(XmlConfigurator.GetLock(maintainer));
            // The same thread may take the lock twice, and each take needs its own release.
            Assert.True(XmlConfigurator.GetLock(maintainer));

            // Both flags start opposite to the expected results, so the asserts pass only if the
            // thread set them.
            bool otherThread = true, otherObject = false;
            var thread = new System.Threading.Thread(() =>
            {
                otherThread = XmlConfigurator.GetLock(maintainer);
                // The lock is per object, so another thread gets a different object's lock while
                // this one is held.
                otherObject = XmlConfigurator.GetLock(vm);
                XmlConfigurator.ReleaseLock(vm);
            });
            thread.Start();
            thread.Join();
            Assert.False(otherThread);
            Assert.True(otherObject);

            XmlConfigurator.ReleaseLock(maintainer);
            // Two releases match the two takes, and only after the second is the lock free for
            // another thread.
            XmlConfigurator.ReleaseLock(maintainer);
            thread = new System.Threading.Thread(() =>
            {
                otherThread = XmlConfigurator.GetLock(maintainer);
                XmlConfigurator.ReleaseLock(maintainer);
            });
            thread.Start();
            thread.Join();
            Assert.True(otherThread);
        }

        [Fact]
        public void CommandStart_ReplacesHostAndPortOrGivesNull()
        {
            string output = Path.Combine(Root, "out");
            // The shell appends each run's expanded arguments to one file, so the output shows
            // both substitutions; this needs /bin/sh.
            var command = new Command(0, "echo", "/bin/sh", "-c \"echo %HOST% %PORT% >> " + output + "\"");

            // For an SSH forwarding the placeholders become the local bound address and the local
            // port, and the started process has EnableRaisingEvents set.
            using (var process = command.Start(new SshForwarding { LocalBound = "127.0.0.3", LocalPort = 5900 }))
                Assert.True(process.WaitForExit(10000) && process.EnableRaisingEvents);
            // For an L2TP target they become the target's address and port.
            using (var process = command.Start(new L2tpTarget { Address = "10.0.0.5", Port = 3389 }))
                Assert.True(process.WaitForExit(10000));

            // Each run is waited for before the next starts, so the lines appear in call order.
            Assert.Equal(new[] { "127.0.0.3 5900", "10.0.0.5 3389" }, File.ReadAllLines(output));
            // A missing executable gives null instead of an exception.
            Assert.Null(new Command(1, "none", Path.Combine(Root, "missing"), "").Start(new L2tpTarget()));
        }

        #endregion
    }
}
