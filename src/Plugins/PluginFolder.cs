using System;
using System.IO;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI_Resources.Properties;

namespace ReSI.Plugins
{
    /// <summary>
    /// Locates the plugins directory and reloads every installed plugin from its subfolders.
    /// </summary>
    internal class PluginFolder
    {
        public static string PluginsFolder()
        {
            return Path.Combine(MainWindowViewModel.ReSIFolder(), "Plugins");
        }

        public static void ScanAndImport()
        {
            try
            {
                if (!Directory.Exists(PluginsFolder()))
                {
                    Logging.Debug("PluginsFolder {0} does not exist", PluginsFolder());
                    return;
                }
                // One unreadable subfolder throws out of the loop, so plugins after it in the
                // listing are not loaded; the error is only logged.
                foreach (var folder in Directory.GetDirectories(PluginsFolder()))
                {
                    Logging.Debug("Checking Pluginfolder: {0}", folder);
                    PluginInstaller.Install(PluginInfoFile.Read(Path.Combine(folder, PluginInfoFile.Filename)));
                }
                Logging.Debug("Check for Plugins Done");
            }
            catch (Exception e)
            {
                Logging.Error(Resources.PluginScanError, e, true);
            }
        }
    }
}
