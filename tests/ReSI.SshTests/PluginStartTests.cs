using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Ionic.Zip;
using ReSI.Models;
using ReSI.Plugins;
using Xunit;

namespace ReSI.SshTests
{
    /// <summary>
    /// Loading the installed plugins at start, as MainWindow calls PluginFolder.ScanAndImport, and
    /// a plugin upgrade: both change the running program's view model on the UI thread, which only
    /// this project's application stand-in has under Mono.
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
            foreach (string name in new[] { "A", "C", "E" })
                Directory.CreateDirectory(Path.Combine(plugins, name));
            string tools = Path.Combine(plugins, "D");
            Directory.CreateDirectory(tools);
            File.WriteAllText(Path.Combine(tools, PluginInfoFile.Filename),
                "<plugin name=\"Tools\" version=\"1.0\" type=\"commands\"><commands><command name=\"Viewer\" exe=\"viewer.exe\" args=\"%HOST% %PORT%\" /></commands></plugin>");
            try
            {
                _server.OnUiThread(PluginFolder.ScanAndImport);

                Assert.Contains(_server.ViewModel.Plugins, p => p.Name == "Tools");
                Assert.Contains(_server.ViewModel.AllCommands, c => c.IsPlugin && c.Name == "Viewer");
            }
            finally
            {
                _server.OnUiThread(() =>
                {
                    foreach (var plugin in _server.ViewModel.Plugins.Where(p => p.Name == "Tools").ToList())
                        _server.ViewModel.Plugins.Remove(plugin);
                });
                Directory.Delete(plugins, true);
            }
        }

        [Fact]
        public void Upgrade_CancelledDuringExtraction_KeepsTheOldVersion()
        {
            string zip = Path.Combine(_server.Dir, "tools.zip");
            using (var file = new ZipFile())
            {
                file.AddEntry(PluginInfoFile.Filename, "<plugin name=\"Tools\" version=\"2.0\" type=\"commands\" />");
                file.Save(zip);
            }
            var installer = new PluginInstaller(zip);
            var old = new Plugin { Name = "Tools", PluginType = PluginType.Command, Version = new Version(1, 0) };
            _server.OnUiThread(() => _server.ViewModel.Plugins.Add(old));
            try
            {
                // PluginUpgrade answered yes, then the progress window's Cancel.
                installer.Cancel();
                typeof(PluginInstaller).GetMethod("DoUpgrade", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, null);

                Assert.Equal(new Version(1, 0), old.Version);
            }
            finally
            {
                _server.OnUiThread(() => _server.ViewModel.Plugins.Remove(old));
                Directory.Delete(PluginFolder.PluginsFolder(), true);
            }
        }
    }
}
