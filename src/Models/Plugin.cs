/*
 * Describes an installable plugin, its commands and an optional theme. It loads a theme's XAML
 * into a resource dictionary limited to keys the application itself defines. ReadThemeSource reads
 * the file named by ThemeSource and rewrites the plugin-folder token to Folder. It then parses the
 * XAML and drops every key outside ThemeKeysWhitelist, which is rebuilt from the application's
 * theme and icon dictionaries on each read.
 */
using ReSI.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Markup;

namespace ReSI.Models
{
  public class Plugin : NotifyModel
  {
    /// <summary>
    /// Derived from Name on each read; while Name is still the constructor's empty string,
    /// Path.Combine returns the plugins folder itself.
    /// </summary>
    public string Folder
    {
      get
      {
        return Path.Combine(Plugins.PluginFolder.PluginsFolder(), this.Name);
      }
    }

    public ObservableCollection<Command> Commands { get; set; }

    private string _name;
    public string Name
    {
      get { return _name; }
      set { Set(ref _name, value, true); }
    }


    private Version _version;
    public Version Version
    {
      get { return _version; }
      set { Set(ref _version, value, true); }
    }

    private bool _isInstalled;
    public bool IsInstalled
    {
      get { return _isInstalled; }
      set { Set(ref _isInstalled, value, true); }
    }

    private Plugins.PluginType _pluginType;
    public Plugins.PluginType PluginType
    {
      get { return _pluginType; }
      set { Set(ref _pluginType, value, true); }
    }

    private Theme _theme;
    public Theme Theme
    {
      get { return _theme; }
      set { Set(ref _theme, value, true); }
    }

    private string _themeSource;
    public string ThemeSource
    {
      get { return _themeSource; }
      set { Set(ref _themeSource, value, true); }
    }

    private string _license;
    public string License
    {
      get { return _license; }
      set { Set(ref _license, value, true); }
    }

    private string _description;
    public string Description
    {
      get { return _description; }
      set { Set(ref _description, value, true); }
    }

    private ulong _size;
    public ulong Size
    {
      get { return _size; }
      set { Set(ref _size, value, true); }
    }

    public Plugin()
    {
      Commands = new ObservableCollection<Command>();

      Name = "";
      Description = "";
    }

    public System.Windows.ResourceDictionary ReadThemeSource()
    {
      List<String> whitelist = ThemeKeysWhitelist;

      // Every %PLUGINFOLDER% token becomes the plugin's folder path before parsing, so theme
      // resources can point at files inside the plugin.
      string xaml = System.IO.File.ReadAllText(ThemeSource).Replace("%PLUGINFOLDER%", Folder);
      Logging.Debug("XAML:\n{0}", xaml);

      System.Windows.ResourceDictionary dict = (System.Windows.ResourceDictionary)System.Windows.Markup.XamlReader.Parse(xaml);

      // Keys must be strings, since Cast<string> throws on any other key type.
      foreach (string k in dict.Keys.Cast<string>().Where(k => !whitelist.Contains(k)))
      {
        Logging.Debug("Found invalid key: {0}", k);
        dict.Remove(k);
      }

      return dict;
    }

    public static List<string> ThemeKeysWhitelist
    {
      get
      {

        List<string> allkeys = new System.Windows.ResourceDictionary { Source = new Uri(App.Component + "Themes/Theme.xaml", UriKind.RelativeOrAbsolute) }.Keys.Cast<string>().ToList();

        List<string> icons = new System.Windows.ResourceDictionary { Source = new Uri(App.Component + "Themes/Icons/Icons.xaml", UriKind.RelativeOrAbsolute) }.Keys.Cast<string>().ToList();
        // AppIcon is left out of the icon keys, so a theme cannot keep an AppIcon entry unless the
        // main theme dictionary also defines one.
        icons.Remove("AppIcon");

        return allkeys.Concat(icons).ToList();
      }
    }

  }
}
