/*
 * A button that hides Button.Click with its own event; HandleClick forwards a routed click to that
 * event's subscribers, with the same sender and args, and does nothing when there are none.
 */
using System.Windows;
using System.Windows.Controls;

namespace ReSI.UserControls
{
    /// <summary>
    /// Interaction logic for StartStopButton.xaml
    /// </summary>
    public partial class StartStopButton : Button
    {
        #region Events

        public new event RoutedEventHandler Click;

        private void HandleClick(object sender, RoutedEventArgs e)
        {
            RoutedEventHandler handler = Click;
            if (handler != null) handler(sender, e);
        }

        #endregion

        #region Constructors

        public StartStopButton()
        {
            InitializeComponent();
        }

        #endregion
    }
}
