using System.IO;
using System.Linq;
using ReSI.Plugins;
using Xunit;

namespace ReSI.SshTests
{
    /// <summary>
    /// Loading the installed plugins at start, as MainWindow calls PluginFolder.ScanAndImport: it
    /// adds each plugin to the running program's view model on the UI thread, which only this
    /// project's application stand-in has under Mono.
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
    }
}
