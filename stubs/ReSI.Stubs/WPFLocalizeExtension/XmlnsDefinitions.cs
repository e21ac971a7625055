// Stand-in for the XAML namespace of WPFLocalizeExtension (NuGet WpfLocalizeExtension): maps
// http://wpflocalizeextension.codeplex.com to the stand-in's namespaces.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Extensions")]
[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Providers")]
[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Engine")]
[assembly: XmlnsPrefix("http://wpflocalizeextension.codeplex.com", "lex")]
