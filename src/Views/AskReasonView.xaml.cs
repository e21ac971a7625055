/*
 * Code-behind for a modal prompt. The OK button or the Enter key ends it with DialogResult true,
 * and Escape ends it with false.
 */
using System.Windows;
using System.Windows.Input;
using ReSI.Extensions;

namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for AskReasonView.xaml
    /// </summary>
    public partial class AskReasonView : OwnWindow
    {
        public AskReasonView()
        {
            InitializeComponent();
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        void UIElement_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Passes null as the event args, which Ok_Click never reads. Because this reacts to
            // key-up, the dialog ends when Enter is released.
            Ok_Click(sender, null);
        }


        void AskReasonView_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            DialogResult = false;
            Close();
        }

    }
}
