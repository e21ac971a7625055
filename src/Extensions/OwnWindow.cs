using System.Windows;

namespace ReSI.Extensions
{
    /// <summary>
    /// The base window of the program's windows: it shows the AppIcon of the icon set as its icon
    /// unless the window sets one itself.
    /// </summary>
    public class OwnWindow : Window
    {
        public OwnWindow()
        {
            // A resource reference, so the icon appears once the icon set is merged (the main
            // window merges it after its own XAML is loaded) and follows an icon set change.
            SetResourceReference(IconProperty, "AppIcon");
        }
    }
}
