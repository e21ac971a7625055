/*
 * Re-raises the click handled by EffectButton_OnClick through its own Click event, which hides the
 * inherited Click with new.
 */
using System.Windows;
using System.Windows.Controls;

namespace ReSI.UserControls
{
    /// <summary>
    /// Interaction logic for EffectButton.xaml
    /// </summary>
    public partial class EffectButton
    {
        public EffectButton()
        {
            InitializeComponent();
        }

        public new event RoutedEventHandler Click;

        private void EffectButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Copying the delegate first means a handler removed after the null check cannot cause
            // a null call.
            var handler = Click;
            if (handler != null) handler(sender, e);
        }
    }
}
