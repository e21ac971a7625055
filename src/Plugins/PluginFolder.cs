/*
 * Locates the Plugins subfolder of the ReSI folder and loads each subfolder found there as a
 * plugin at scan time. If the Plugins folder is missing, the scan ends with a debug message. A
 * failure while listing the folder is logged as a scan error instead of being thrown.
 */
using System;
using System.IO;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI_Resources.Properties;

namespace ReSI.Plugins
{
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
                // An unreadable subfolder is logged and skipped, so the plugins after it in the
                // listing are still loaded.
                foreach (var folder in Directory.GetDirectories(PluginsFolder()))
                {
                    Logging.Debug("Checking Pluginfolder: {0}", folder);
                    try
                    {
                        // Read throws on a missing or malformed info file or an unknown plugin
                        // type. Install then adds the plugin to the main view model's list on the
                        // UI thread.
                        PluginInstaller.Install(PluginInfoFile.Read(Path.Combine(folder, PluginInfoFile.Filename)));
                    }
                    catch (Exception e)
                    {
                        Logging.Error(Resources.PluginScanError, e, true);
                    }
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
