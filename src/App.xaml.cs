using System.Windows;

namespace ReSI
{
    /// <summary>
    /// Starts the main window. A file given as the first argument (a .resi file, as the file
    /// association passes it) is imported by the main window once the config is loaded.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Pack prefix of this assembly's resources, e.g. App.Component + "Themes/Theme.xaml".
        /// </summary>
        public const string Component = "/ReSI;component/";

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0)
            {
                Properties["ConfigFile"] = e.Args[0];
            }
        }
    }
}
