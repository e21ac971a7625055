// Stand-in for the XAML namespace of Hardcodet.Wpf.TaskbarNotification (NuGet Hardcodet.NotifyIcon.Wpf):
// maps http://www.hardcodet.net/taskbar to the stand-in's namespace.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]
[assembly: XmlnsPrefix("http://www.hardcodet.net/taskbar", "tb")]
