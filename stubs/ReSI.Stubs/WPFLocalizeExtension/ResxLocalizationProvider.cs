// Stand-in for WPFLocalizeExtension.Providers.ResxLocalizationProvider (NuGet WpfLocalizeExtension):
// the attached properties that name the resx a {lex:Loc} key is read from, and the look-up itself.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Windows;
using WPFLocalizeExtension.Engine;

namespace WPFLocalizeExtension.Providers
{
    /// <summary>
    /// Reads strings from the resx named by DefaultAssembly and DefaultDictionary. The resource
    /// manager's base name is "&lt;assembly, dashes as underscores&gt;.Properties.&lt;dictionary&gt;",
    /// the name Visual Studio gives Properties/&lt;dictionary&gt;.resx.
    /// </summary>
    public static class ResxLocalizationProvider
    {
        public static readonly DependencyProperty DefaultAssemblyProperty =
            DependencyProperty.RegisterAttached("DefaultAssembly", typeof(string), typeof(ResxLocalizationProvider),
                                                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, OnDefaultAssemblyChanged));

        public static readonly DependencyProperty DefaultDictionaryProperty =
            DependencyProperty.RegisterAttached("DefaultDictionary", typeof(string), typeof(ResxLocalizationProvider),
                                                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, OnDefaultDictionaryChanged));

        private static readonly Dictionary<string, ResourceManager> _managers = new Dictionary<string, ResourceManager>();

        /// <summary>
        /// The values set last. XAML sets a root's properties before its children are built, so a
        /// child's markup extension, not yet in the tree, falls back to these.
        /// </summary>
        private static string _lastAssembly;
        private static string _lastDictionary;

        public static string GetDefaultAssembly(DependencyObject element)
        {
            return (string)element.GetValue(DefaultAssemblyProperty);
        }

        public static void SetDefaultAssembly(DependencyObject element, string value)
        {
            element.SetValue(DefaultAssemblyProperty, value);
        }

        public static string GetDefaultDictionary(DependencyObject element)
        {
            return (string)element.GetValue(DefaultDictionaryProperty);
        }

        public static void SetDefaultDictionary(DependencyObject element, string value)
        {
            element.SetValue(DefaultDictionaryProperty, value);
        }

        private static void OnDefaultAssemblyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
                _lastAssembly = (string)e.NewValue;
        }

        private static void OnDefaultDictionaryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
                _lastDictionary = (string)e.NewValue;
        }

        /// <summary>
        /// The string <paramref name="key"/> in LocalizeDictionary.Instance.Culture, from the resx
        /// named on <paramref name="target"/> (or set last); null when there is none.
        /// </summary>
        internal static string GetString(string key, DependencyObject target)
        {
            string assembly = (target == null ? null : GetDefaultAssembly(target)) ?? _lastAssembly;
            string dictionary = (target == null ? null : GetDefaultDictionary(target)) ?? _lastDictionary;
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(assembly) || string.IsNullOrEmpty(dictionary))
                return null;

            string baseName = assembly.Replace('-', '_') + ".Properties." + dictionary;
            ResourceManager manager;
            lock (_managers)
            {
                string managerKey = assembly + "|" + baseName;
                if (!_managers.TryGetValue(managerKey, out manager))
                {
                    manager = new ResourceManager(baseName, Assembly.Load(new AssemblyName(assembly)));
                    _managers[managerKey] = manager;
                }
            }

            try
            {
                return manager.GetString(key, LocalizeDictionary.Instance.Culture);
            }
            catch (MissingManifestResourceException)
            {
                return null;
            }
        }
    }
}
