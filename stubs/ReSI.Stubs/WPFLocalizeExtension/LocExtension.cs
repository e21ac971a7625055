// Stand-in for WPFLocalizeExtension.Extensions.LocExtension (NuGet WpfLocalizeExtension): {lex:Loc Key}
// gives the string once, in the culture set when the XAML is loaded (no switching at run time).
using System;
using System.Windows;
using System.Windows.Markup;
using WPFLocalizeExtension.Providers;

namespace WPFLocalizeExtension.Extensions
{
    /// <summary>
    /// Gives the string <see cref="Key"/> of the resx named by ResxLocalizationProvider.DefaultAssembly
    /// and DefaultDictionary; the key itself when the resx has no such string.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        public LocExtension(string key)
        {
            Key = key;
        }

        /// <summary>The resource key.</summary>
        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var provideValueTarget = serviceProvider == null ? null : serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            DependencyObject target = provideValueTarget == null ? null : provideValueTarget.TargetObject as DependencyObject;

            return ResxLocalizationProvider.GetString(Key, target) ?? Key;
        }
    }
}
