using System.Windows.Controls;

namespace ReSI.UserControls.Settings
{
    /// <summary>
    /// Interaction logic for L2tpPhonebookView.xaml
    /// </summary>
    public partial class L2tpPhonebookView : UserControl
    {
        /// <summary>
        /// Builds the view from its XAML.
        /// </summary>
        public L2tpPhonebookView()
        {
            this.InitializeComponent();
        }
    }
}
