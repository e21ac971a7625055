using System.Windows.Controls;

namespace ReSI.UserControls
{
    /// <summary>
    ///     Interaction logic for SysTrayToolTip.xaml
    /// </summary>
    public partial class SysTrayToolTip
    {
        /// <summary>
        /// Fade in and fade out are handled entirely by the storyboards in the markup.
        /// </summary>
        public SysTrayToolTip()
        {
            InitializeComponent();
        }
    }
}
