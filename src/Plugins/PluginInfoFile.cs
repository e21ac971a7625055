/*
 * Parses a plugin-info.xml into a new Plugin. The root attributes name, version and type are
 * required, while license, description and size are optional. The type decides whether command
 * elements or a theme source are read next. Unknown types throw PluginException.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ReSI.Models;

namespace ReSI.Plugins
{
    internal class PluginInfoFile
    {
        public static string Filename
        {
            get { return "plugin-info.xml"; }
        }

        public static Plugin Read(string filename)
        {
            Logging.Debug("Reading Plugin-Info: {0}", filename);

            var plugin = new Plugin();

            var xmlDoc = XDocument.Parse(File.ReadAllText(filename));
            // Attribute returns null when an attribute is missing, so a missing name, version or
            // type throws here and the whole read fails.
            plugin.Name = xmlDoc.Root.Attribute("name").Value;
            plugin.Version = Version.Parse(xmlDoc.Root.Attribute("version").Value);

            var licenseAttribute = xmlDoc.Root.Attribute("license");
            if (licenseAttribute != null)
            {
                var license = licenseAttribute.Value;
                // A web link is kept as written. Any other value is treated as relative to the
                // plugin folder, e.g. "LICENSE.txt" becomes that folder plus LICENSE.txt.
                plugin.License = license.StartsWith("http://") || license.StartsWith("https://") ? licenseAttribute.Value : Path.Combine(plugin.Folder, licenseAttribute.Value);
            }

            var desciptionAttribute = xmlDoc.Root.Attribute("description");
            if (desciptionAttribute != null) plugin.Description = desciptionAttribute.Value;

            var sizeAttribute = xmlDoc.Root.Attribute("size");
            // ulong.Parse throws on a negative or non-numeric size.
            if (sizeAttribute != null) plugin.Size = ulong.Parse(sizeAttribute.Value);

            // Lowercased, so "Theme" and "THEME" both match the cases below.
            var type = xmlDoc.Root.Attribute("type").Value.ToLower();
            switch (type)
            {
                case "commands":
                    plugin.PluginType = PluginType.Command;
                    // parse commands element
                    foreach (var commandElement in xmlDoc.Root.Descendants("command"))
                    {
                        // Descendants finds command elements at any depth. The exe, name and args
                        // attributes are each required. A rooted exe path is used unchanged, and a
                        // relative one is placed under the plugin folder.
                        var exe = commandElement.Attribute("exe").Value;
                        var command = new Command
                        {
                            IsPlugin = true,
                            PluginName = plugin.Name,
                            Name = commandElement.Attribute("name").Value,
                            FileName = Path.IsPathRooted(exe) ? exe : Path.Combine(plugin.Folder, exe),
                            Arguments = commandElement.Attribute("args").Value
                        };
                        Logging.Debug("Read command from Plugin-Info: {0}", command.GetPropertiesString());
                        plugin.Commands.Add(command);
                    }
                    break;

                case "theme":
                    plugin.PluginType = PluginType.Theme;
                    plugin.ThemeSource = Path.Combine(plugin.Folder, xmlDoc.Root.Attribute("source").Value);
                    break;

                default:
                    // PluginFolder logs this and skips the folder, while PluginInstaller's
                    // constructor wraps it in a PluginException.
                    throw new PluginException(string.Format("Unknown Plugin Type: {0}", type));
            }

            Logging.Debug("Read Plugin-Info: {0}", plugin.GetPropertiesString());
           
            return plugin;
        }
    }
}
