/*
 * Builds plugin zips with Ionic.Zip under a fresh Root and hands them to PluginInstaller, whose
 * constructor checks the archive and throws PluginException on bad input. Extract calls the
 * private DoExtract through reflection to unpack into the plugin folder. ReadInstalled reads the
 * extracted info file back as a Plugin. Tests then add or remove that Plugin on
 * MainWindowViewModel.Plugins and check that AllCommands, Themes and the commands of L2TP targets
 * follow. TempAppFolder gives each test its own Root and XDG_CONFIG_HOME.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Ionic.Zip;
using ReSI.Models;
using ReSI.Plugins;
using ReSI.ViewModels;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// Plugin install, removal and loading at start, on zips built here. PluginInstaller.Start,
    /// PluginInstaller.Install, DoUpgrade and PluginDeinstaller run their list work on
    /// Application.Current's dispatcher, which Mono does not have, so these tests drive the steps
    /// beneath that hop: the installer's checks and extraction, the info file, and the view model's
    /// Plugins list that Install and the deinstaller change.
    /// </summary>
    [Collection("AppState")]
    public class PluginTests : TempAppFolder
    {
        #region Helpers

        private static string CommandInfo(string name, string version, params string[] commandNames)
        {
            // Each command name becomes one command element, and all of them share viewer.exe and
            // the %HOST% %PORT% arguments.
            var commands = string.Concat(commandNames.Select(c =>
                string.Format("<command name=\"{0}\" exe=\"viewer.exe\" args=\"%HOST% %PORT%\" />", c)));
            return string.Format("<plugin name=\"{0}\" version=\"{1}\" type=\"commands\" license=\"LICENSE.txt\"><commands>{2}</commands></plugin>",
                name, version, commands);
        }

        private string Zip(string fileName, string info, params string[] files)
        {
            var path = Path.Combine(Root, fileName);
            using (var zip = new ZipFile())
            {
                // Passing null omits the info file, which BrokenZip's first case needs.
                if (info != null) zip.AddEntry(PluginInfoFile.Filename, info);
                // Only entry names matter, so each file holds placeholder text.
                foreach (var file in files) zip.AddEntry(file, "content of " + file);
                zip.Save(path);
            }
            return path;
        }

        /// <summary>
        /// The installer worker's step before its dispatcher hop: unpack into the plugin folder.
        /// </summary>
        private static void Extract(PluginInstaller installer)
        {
            // DoExtract is private and takes no arguments. Renaming it breaks every test that
            // calls this helper.
            typeof(PluginInstaller).GetMethod("DoExtract", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, null);
        }

        private static Plugin ReadInstalled(string name)
        {
            // The extracted folder is named after the plugin. InfoFile test 742 checks the same
            // layout.
            return PluginInfoFile.Read(Path.Combine(PluginFolder.PluginsFolder(), name, PluginInfoFile.Filename));
        }

        #endregion

        #region Jobs

        [Fact]
        public void Install_ExtractsWithProgressAndCommandsJoinAllCommands()
        {
            var installer = new PluginInstaller(Zip("tools.zip", CommandInfo("Tools", "1.0", "Tools Viewer"), "viewer.exe", "LICENSE.txt"));
            // Created before Extract, so the assertions below show that it follows the installer's
            // progress.
            var progress = new PluginInstallerDeinstallerViewModel(installer);

            Extract(installer);

            Assert.True(progress.IsDone);
            Assert.Equal(100, progress.Progress);
            var folder = Path.Combine(PluginFolder.PluginsFolder(), "Tools");
            Assert.True(File.Exists(Path.Combine(folder, "viewer.exe")));

            var viewModel = new MainWindowViewModel();
            // Adding to Plugins is what puts the plugin's commands into AllCommands. IsPlugin
            // separates them from the program's own commands.
            viewModel.Plugins.Add(ReadInstalled("Tools"));
            var command = viewModel.AllCommands.Single(c => c.IsPlugin);
            Assert.Equal("Tools Viewer", command.Name);
            // The relative exe from the info file resolves into the plugin's folder.
            Assert.Equal(Path.Combine(folder, "viewer.exe"), command.FileName);
        }

        [Fact]
        public void Remove_TakesThePluginCommandsOutOfAllCommands()
        {
            Extract(new PluginInstaller(Zip("tools.zip", CommandInfo("Tools", "1.0", "Tools Viewer", "Tools Shell"), "viewer.exe")));
            var viewModel = new MainWindowViewModel();
            var plugin = ReadInstalled("Tools");
            viewModel.Plugins.Add(plugin);
            Assert.Equal(2, viewModel.AllCommands.Count(c => c.IsPlugin));
            // The target holds the plugin's command instance. It is reached through
            // RendezvousConnections, then L2tpConnections, then Targets.
            var target = new L2TP.L2tpTarget { Command = plugin.Commands[0] };
            var l2tp = new L2TP.L2tpConnection();
            l2tp.Targets.Add(target);
            var rcon = new RendezvousConnection();
            rcon.L2tpConnections.Add(l2tp);
            viewModel.RendezvousConnections.Add(rcon);

            viewModel.Plugins.Remove(plugin);

            Assert.DoesNotContain(viewModel.AllCommands, c => c.IsPlugin);
            // Removing the plugin must also clear the command from targets that used it.
            Assert.Null(target.Command);
        }

        [Fact]
        public void ThemePlugin_JoinsThemesAndLeavesOnRemoval()
        {
            var viewModel = new MainWindowViewModel();
            // Install builds the plugin's Theme from its XAML, which needs WPF; the list work does
            // not. (Built by reflection: its constructor names a WPF type these tests do not reference.)
            var plugin = new Plugin { Name = "Dark", PluginType = PluginType.Theme };
            // Plugins.Add must put plugin.Theme into Themes, and Remove must take it out again.
            plugin.Theme = (Theme) Activator.CreateInstance(typeof(Theme), plugin.Name, null);

            viewModel.Plugins.Add(plugin);
            Assert.Contains(plugin.Theme, viewModel.Themes);

            viewModel.Plugins.Remove(plugin);
            Assert.DoesNotContain(plugin.Theme, viewModel.Themes);
        }

        [Fact]
        public void Start_InstalledPluginResolvesATargetThatNamesItsCommand()
        {
            Extract(new PluginInstaller(Zip("tools.zip", CommandInfo("Tools", "1.0", "Tools Viewer"), "viewer.exe")));
            var viewModel = new MainWindowViewModel();
            // The target only names its command through PluginName, with Command left null, as
            // after loading a configuration.
            var target = new L2TP.L2tpTarget { PluginName = "Tools Viewer" };
            var l2tp = new L2TP.L2tpConnection();
            l2tp.Targets.Add(target);
            var rcon = new RendezvousConnection();
            rcon.L2tpConnections.Add(l2tp);
            viewModel.RendezvousConnections.Add(rcon);

            // At start ScanAndImport adds each folder's plugin to Plugins, then ResolveIds, past
            // its theme loading, resolves the commands.
            viewModel.Plugins.Add(ReadInstalled("Tools"));
            // ResolveCommandIds is private, so it is reached through reflection.
            typeof(MainWindowViewModel).GetMethod("ResolveCommandIds", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(viewModel, null);

            // Same checks that the target gets the plugin's command instance, not a copy.
            Assert.Same(viewModel.Plugins.Single().Commands.Single(), target.Command);
            Assert.Equal("Tools Viewer", target.PluginName);
        }

        /// <summary>
        /// Each row gives the info file (null means none), one zip entry, and a fragment of the
        /// expected error. 18446744073709551615 is UInt64.MaxValue, so no disk can hold it.
        /// </summary>
        [Theory]
        [InlineData(null, "viewer.exe", "missing Info File")]
        [InlineData("<plugin name=\"Bad\" version=\"1.0\" type=\"skin\" />", "viewer.exe", "Unknown Plugin Type")]
        [InlineData("<plugin name=\"../Outside\" version=\"1.0\" type=\"commands\" />", "viewer.exe", "invalid plugin folder")]
        [InlineData("<plugin name=\"Tools\" version=\"1.0\" type=\"commands\" />", "../../escape.exe", "invalid entry in ZIP")]
        [InlineData("<plugin name=\"Huge\" version=\"1.0\" type=\"commands\" size=\"18446744073709551615\" />", "viewer.exe", "not enough space")]
        public void BrokenZip_IsRefusedWithTheInstallersError(string info, string entry, string message)
        {
            var zip = Zip("broken.zip", info, entry);

            // The constructor alone throws, so these checks all run before anything is extracted.
            var error = Assert.Throws<PluginException>(() => new PluginInstaller(zip));

            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void NotAZip_IsRefused()
        {
            var file = Path.Combine(Root, "plugin.zip");
            // A text file with a .zip name is still refused.
            File.WriteAllText(file, "no zip");

            var error = Assert.Throws<PluginException>(() => new PluginInstaller(file));

            Assert.Contains("is not a ZIP file", error.Message);
        }

        #endregion

        #region Rules

        [Fact]
        public void InfoFile_ResolvesPathsIntoThePluginFolder()
        {
            var file = Path.Combine(Root, PluginInfoFile.Filename);
            var absolute = Path.Combine(Root, "bin", "tool.exe");
            File.WriteAllText(file,
                "<plugin name=\"Tools\" version=\"2.1.3\" type=\"Commands\" license=\"LICENSE.txt\" description=\"d\" size=\"42\">" +
                "<command name=\"Rel\" exe=\"viewer.exe\" args=\"a\" /><command name=\"Abs\" exe=\"" + absolute + "\" args=\"b\" /></plugin>");

            var plugin = PluginInfoFile.Read(file);

            // The type is read without regard to case: "Commands" here and "THEME" below both
            // parse.
            Assert.Equal(PluginType.Command, plugin.PluginType);
            Assert.Equal(new Version(2, 1, 3), plugin.Version);
            Assert.Equal(42UL, plugin.Size);
            Assert.Equal(Path.Combine(plugin.Folder, "LICENSE.txt"), plugin.License);
            // Folder comes from the plugin's name under PluginsFolder(), not from where the info
            // file was read.
            Assert.Equal(Path.Combine(PluginFolder.PluginsFolder(), "Tools"), plugin.Folder);
            Assert.Equal(Path.Combine(plugin.Folder, "viewer.exe"), plugin.Commands[0].FileName);
            // An absolute exe path is kept as it is, while a relative one is joined to Folder.
            Assert.Equal(absolute, plugin.Commands[1].FileName);
            // Every command read from the file is marked as a plugin command carrying the plugin's
            // name.
            Assert.All(plugin.Commands, c => Assert.True(c.IsPlugin && c.PluginName == "Tools"));
        }

        [Fact]
        public void InfoFile_ThemeKeepsItsSourceAndAWebLicense()
        {
            var file = Path.Combine(Root, PluginInfoFile.Filename);
            File.WriteAllText(file, "<plugin name=\"Dark\" version=\"1.0\" type=\"THEME\" source=\"Dark.xaml\" license=\"https://example.org/license\" />");

            var plugin = PluginInfoFile.Read(file);

            Assert.Equal(PluginType.Theme, plugin.PluginType);
            Assert.Equal(Path.Combine(plugin.Folder, "Dark.xaml"), plugin.ThemeSource);
            // A URL license is kept as it is, while a relative license, as in the test above, is
            // joined to the folder.
            Assert.Equal("https://example.org/license", plugin.License);
        }

        #endregion
    }
}
