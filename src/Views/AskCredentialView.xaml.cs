/*
 * Shows a password prompt whose input and state live in an AskCredentialsViewModel taken from
 * DataContext. Construction brings the main window forward and dims a given control to half
 * opacity; closing restores its opacity and writes the SecurePassword, or null when cancelled,
 * back to the view model. Each password change checks the view model's AllowEmpty and
 * RequireConfirmation flags and sets EnableClose and ErrorText, which the OK button and the Enter
 * key obey. Any error raised through Logging while the dialog is open cancels and closes it on the
 * UI dispatcher.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;
using Xceed.Wpf.AvalonDock;
using Control = System.Windows.Controls.Control;

namespace ReSI.Views
{
    public partial class AskCredentialView
    {
        /// <summary>
        /// Control dimmed while the dialog is open; it may be null, and every use checks for that.
        /// </summary>
        private readonly Control _opacityControl;

        /// <summary>
        /// The default target for dimming is the main window's child named "DockingManager".
        /// </summary>
        public AskCredentialView() : this(Application.Current.MainWindow.FindChild<DockingManager>("DockingManager"))
        {
        }

        public AskCredentialView(Control control)
        {
            InitializeComponent();

            // Subscribed here and unsubscribed in the closing handler, so logged errors close this
            // dialog only while it is shown.
            Logging.ErrorOccured += LoggingOnErrorOccured;

            Application.Current.MainWindow.Activate();
            Application.Current.MainWindow.Focus();

            // A minimized main window is restored so the dialog is not left behind it.
            if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                Application.Current.MainWindow.WindowState = WindowState.Normal;

            if (control != null)
                control.Opacity = 0.5;
            _opacityControl = control;
        }

        private void AskCredentialView_OnClosing(object sender, CancelEventArgs e)
        {
            // Opacity is restored before the view model check, so it returns to 1 even when
            // DataContext is not the expected view model.
            if (_opacityControl != null)
                _opacityControl.Opacity = 1;

            var viewmodel = DataContext as AskCredentialsViewModel;
            if (viewmodel == null)
                return;

            // The caller reads Password after the dialog closes; a null value means the user
            // cancelled.
            viewmodel.Password = viewmodel.Cancel ? null : PasswordBox.SecurePassword;
            Logging.ErrorOccured -= LoggingOnErrorOccured;

            if (Owner != null)
            {
                Owner.Activate();
                Owner.Focus();
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = (DataContext as AskCredentialsViewModel);
            // EnableClose is kept by PasswordBox_OnPasswordChanged, so an empty or unmatched
            // password leaves the dialog open.
            if (!viewmodel.EnableClose)
                return;

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as AskCredentialsViewModel;
            if (viewmodel != null)
                viewmodel.Cancel = true;
            DialogResult = false;
            Close();
        }

        private void LoggingOnErrorOccured(object sender, Logging.LoggingEventArgs loggingEventArgs)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null)
                return;

            // The error event may come from another thread, so closing is marshalled to the UI
            // dispatcher.
            Application.Current.Dispatcher.Invoke(new Action(() =>
                                                              {
                                                                  var viewmodel = DataContext as AskCredentialsViewModel;
                                                                  if (viewmodel == null)
                                                                      return;

                                                                  // Setting Cancel first makes the closing handler
                                                                  // hand back a null password.
                                                                  viewmodel.Cancel = true;
                                                                  Close();
                                                              }));
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // Enter takes the same path as the OK button, including its EnableClose check.
                    Ok_Click(null, null);
                    break;
                case Key.Escape:
                    // Escape cancels only when the view model allows cancelling.
                    if ((DataContext as AskCredentialsViewModel).EnableCancel)
                        Cancel_Click(null, null);
                    break;
            }
        }

        private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as AskCredentialsViewModel;
            if (viewmodel == null)
                return;

            // With AllowEmpty false, an empty password disables OK and shows the empty-password
            // message; this check runs before the confirmation check, so it takes priority.
            if (!viewmodel.AllowEmpty && string.IsNullOrEmpty(PasswordBox.Password))
            {
                viewmodel.EnableClose = false;
                viewmodel.ErrorText = ReSI_Resources.Properties.Resources.PasswordEmptyError;
                return;
            }

            // When confirmation is required, both boxes must hold the same text, e.g. "abc" and
            // "abd" disables OK.
            if (viewmodel.RequireConfirmation && (PasswordBox.Password != ConfirmationPasswordBox.Password))
            {
                viewmodel.EnableClose = false;
                viewmodel.ErrorText = ReSI_Resources.Properties.Resources.PasswordConfirmationError;
                return;
            }

            // Both checks passed, so the error is cleared and closing is allowed.
            viewmodel.ErrorText = string.Empty;
            viewmodel.EnableClose = true;
        }

        private void AskCredentialView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as AskCredentialsViewModel;
            if (viewmodel == null)
                return;

            // Runs once on load so OK starts disabled before the user has typed anything.
            if (!viewmodel.AllowEmpty && string.IsNullOrEmpty(PasswordBox.Password))
                viewmodel.EnableClose = false;
        }
    }
}
