/*
 * Runs a command-line window over an SSH connection, creating its SshTerminalViewModel from the
 * connection passed in. Pressing Enter in a textbox sends its trimmed text as a command and clears
 * it, text and size changes keep the textbox scrolled to its end, and closing the window closes
 * the view model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReSI.Extensions;
using ReSI.SSH;
using ReSI.ViewModels;

namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for SshTerminal.xaml
    /// </summary>
    public partial class SshTerminal
    {
        public SshTerminal(SshConnection sshConnection)
        {
            InitializeComponent();
            DataContext = new SshTerminalViewModel(sshConnection);
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Handled on key up, so the box may already contain the newline from Enter.
            if (e.Key != Key.Enter)
                return;

            var textbox = sender as TextBox;
            if (textbox == null)
                return;

            var viewmodel = DataContext as SshTerminalViewModel;
            if (viewmodel == null)
                return;

            // Trailing newline characters and surrounding whitespace are removed, e.g. " ls
            // -l\r\n" is sent as "ls -l".
            viewmodel.SendCommand(textbox.Text.TrimEnd(Environment.NewLine.ToCharArray()).Trim());
            textbox.Text = "";
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textbox = sender as TextBox;
            // Keeps the latest output visible as text grows.
            if (textbox != null) textbox.ScrollToEnd();
        }

        private void TextBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var textbox = sender as TextBox;
            if (textbox != null) textbox.ScrollToEnd();
        }

        private void SshTerminal_OnClosing(object sender, CancelEventArgs e)
        {
            var viewmodel = DataContext as SshTerminalViewModel;
            if (viewmodel == null)
                return;

            viewmodel.Close();
        }
    }
}
