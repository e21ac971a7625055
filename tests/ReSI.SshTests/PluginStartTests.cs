/*
 * Tests plugin start-up, removal and upgrade, running the UI-thread parts through the fixture's
 * OnUiThread and using the shared view model. Each test cleans up in a finally block: it removes
 * the plugin entries it added from the shared list and deletes the whole plugins folder. Two tests
 * use mount, so they need root. After the background operations they pause briefly so that late or
 * repeated events still show before the assertions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using ReSI.Models;
using ReSI.Plugins;
using Xunit;

namespace ReSI.SshTests
{
    /// <summary>
    /// Loading the installed plugins at start, as MainWindow calls PluginFolder.ScanAndImport, a
    /// plugin removal and a plugin upgrade: all run on the UI thread, which only this project's
    /// application stand-in has under Mono.
    /// </summary>
    [Collection("SshServer")]
    public class PluginStartTests
    {
        private readonly SshServerFixture _server;

        public PluginStartTests(SshServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void ScanAndImport_LoadsEveryInstalledPlugin_PastUnreadableFolders()
        {
            string plugins = PluginFolder.PluginsFolder();
            // A, C and E hold no plugin info file, so the scan must pass over them and still reach
            // D.
            foreach (string name in new[] { "A", "C", "E" })
                Directory.CreateDirectory(Path.Combine(plugins, name));
            string tools = Path.Combine(plugins, "D");
            Directory.CreateDirectory(tools);
            File.WriteAllText(Path.Combine(tools, PluginInfoFile.Filename),
                "<plugin name=\"Tools\" version=\"1.0\" type=\"commands\"><commands><command name=\"Viewer\" exe=\"viewer.exe\" args=\"%HOST% %PORT%\" /></commands></plugin>");
            try
            {
                // The whole scan runs on the UI thread, and the assertions run after it returns.
                _server.OnUiThread(PluginFolder.ScanAndImport);

                Assert.Contains(_server.ViewModel.Plugins, p => p.Name == "Tools");
                Assert.Contains(_server.ViewModel.AllCommands, c => c.IsPlugin && c.Name == "Viewer");
            }
            finally
            {
                _server.OnUiThread(() =>
                {
                    // Copied with ToList, because the shared list is changed while its matches are
                    // removed.
                    foreach (var plugin in _server.ViewModel.Plugins.Where(p => p.Name == "Tools").ToList())
                        _server.ViewModel.Plugins.Remove(plugin);
                });
                Directory.Delete(plugins, true);
            }
        }

        [Fact]
        public void Remove_AFolderThatCannotBeDeleted_ReportsTheErrorAndEndsOnce()
        {
            var plugin = new Plugin { Name = "Tools", PluginType = PluginType.Command, Version = new Version(1, 0) };
            Directory.CreateDirectory(plugin.Folder);
            File.WriteAllText(Path.Combine(plugin.Folder, "viewer.exe"), "");
            // A read-only mount stands in for a file in use: the folder cannot be deleted.
            SshServerFixture.Run("mount", "--bind -o ro " + plugin.Folder + " " + plugin.Folder);
            int unhandled = 0;
            UnhandledExceptionEventHandler count = (s, e) => unhandled++;
            // An exception escaping a background thread would be counted here instead of being
            // passed to ErrorOccured.
            AppDomain.CurrentDomain.UnhandledException += count;
            try
            {
                var deinstaller = new PluginDeinstaller(plugin);
                int done = 0;
                Exception error = null;
                deinstaller.DeinstallDone += (s, e) => done++;
                deinstaller.ErrorOccured += (s, e) => error = e.Exception;

                deinstaller.Start();
                SshServerFixture.WaitUntil(() => error != null);
                // The pause lets a second DeinstallDone arrive if one would; exactly one is
                // expected, with no unhandled exceptions.
                Thread.Sleep(500);

                Assert.Equal(1, done);
                Assert.Equal(0, unhandled);
            }
            finally
            {
                AppDomain.CurrentDomain.UnhandledException -= count;
                SshServerFixture.Run("umount", "-l " + plugin.Folder);
                Directory.Delete(PluginFolder.PluginsFolder(), true);
            }
        }

        [Fact]
        public void Upgrade_CancelledDuringExtraction_KeepsTheOldVersion()
        {
            string zip = Path.Combine(_server.Dir, "tools.zip");
            // The archive holds only an info file declaring version 2.0 of "Tools".
            using (var file = new ZipFile())
            {
                file.AddEntry(PluginInfoFile.Filename, "<plugin name=\"Tools\" version=\"2.0\" type=\"commands\" />");
                file.Save(zip);
            }
            var installer = new PluginInstaller(zip);
            // The upgrade is confirmed, then the progress window's Cancel is pressed.
            installer.PluginUpgrade += (s, e) => { e.DoUpgrade = true; installer.Cancel(); };
            bool done = false;
            installer.InstallDone += (s, e) => done = true;
            var old = new Plugin { Name = "Tools", PluginType = PluginType.Command, Version = new Version(1, 0) };
            // A version 1.0 "Tools" already in the list makes the installer raise PluginUpgrade.
            _server.OnUiThread(() => _server.ViewModel.Plugins.Add(old));
            try
            {
                installer.Start();
                SshServerFixture.WaitUntil(() => done);
                Thread.Sleep(500);
                // An empty action queued on the UI thread returns only after the work queued
                // before it has run.
                _server.OnUiThread(() => { });

                Assert.Equal(new Version(1, 0), old.Version);
            }
            finally
            {
                _server.OnUiThread(() => _server.ViewModel.Plugins.Remove(old));
                // Removes whatever the installer extracted before it was cancelled.
                Directory.Delete(PluginFolder.PluginsFolder(), true);
            }
        }
    }
}
