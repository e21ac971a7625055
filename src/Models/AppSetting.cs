using System.Windows.Media;

namespace ReSI.Models
{
    /// <summary>
    /// One page of the settings window: its title, icon and content.
    /// </summary>
    public class AppSetting
    {
        public string Name { get; set; }

        public object Content { get; set; }

        public ImageSource Image { get; set; }

        /// <summary>
        /// The settings list shows the page by its name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
