/*
 * Code-behind for the tray balloon popup. The close button closes the balloon of the parent
 * taskbar icon. A left click shows every open application window, activates and focuses the main
 * window, and then closes the balloon.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Hardcodet.Wpf.TaskbarNotification;

namespace ReSI.UserControls
{
    /// <summary>
    ///     Interaction logic for SysTrayPopUp.xaml
    /// </summary>
    public partial class SysTrayPopUp
    {
        public SysTrayPopUp()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            TaskbarIcon.GetParentTaskbarIcon(this).CloseBalloon();
        }

        private void SysTrayPopUp_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            foreach (var wnd in Application.Current.Windows)
            {
                var win = wnd as Window;
                if (win == null) continue;
                win.Show();
                // All windows are shown, but only the main window is brought to the front and
                // given focus.
                if (Equals(win, Application.Current.MainWindow))
                {
                    win.Activate();
                    win.Focus();
                }
            }
            TaskbarIcon.GetParentTaskbarIcon(this).CloseBalloon();
        }
    }
}
