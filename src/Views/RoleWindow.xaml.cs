/*
 * Backs a dialog that edits the Role set as its DataContext. Save checks every text box, shows
 * failures as validation errors on their bindings, and writes nothing back unless all pass. Only
 * then does it push the checkbox and text values to the Role and copy the password box into a
 * Maintainer's L2TP passphrase. Loading fills that password box from the Maintainer, because
 * PasswordBox.Password cannot be data-bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ReSI.Extensions;
using ReSI.Models;
using ReSI_Resources.Properties;
using Renci.SshNet;

namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for RoleWindow.xaml
    /// </summary>
    public partial class RoleWindow : OwnWindow
    {
        /// <summary>
        /// Text boxes checked on save; each box's Name picks its rule in SaveButton_Click.
        /// </summary>
        private readonly List<TextBox> _boxes;
        /// <summary>
        /// Only written back to the Role once every text box passes.
        /// </summary>
        private readonly List<ToggleButton> _checkboxes;

        public RoleWindow()
        {
            InitializeComponent();
            _boxes = new List<TextBox> {NameTextBox, LoginnameTextBox, PrivateKeyTextBox};
            _checkboxes = new List<ToggleButton> { UseLdapCheckBox, UseSmartCardCheckBox, StopOnSmartcardRemoveCheckBox };
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A DataContext that is not a Role makes Save do nothing, and the window stays open.
            var role = DataContext as Role;
            if (role == null) return;

            var error = false;

            try
            {
                foreach (var textBox in _boxes)
                {
                    var memberBinding = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (memberBinding == null) return;
                    // PrivateKeyTextBox may be empty but must parse if filled; every other box is
                    // mandatory. For example, an empty name box gets the Mandatory error and sets
                    // error, but the loop goes on so every box is marked in one pass.
                    switch (textBox.Name)
                    {
                        case "PrivateKeyTextBox":
                            if (!String.IsNullOrEmpty(textBox.Text) && !PrivateKeyFile.PrivateKeyIsValid(textBox.Text))
                            {
                                var ve1 = new ValidationError(new ExceptionValidationRule(),
                                                          memberBinding,
                                                          ReSI_Resources.Properties.Resources.InvalidPrivateKey, null);
                                // MarkInvalid attaches the message to the binding so the control's
                                // error template can show it.
                                Validation.MarkInvalid(memberBinding, ve1);
                                error = true;
                            }
                            else
                            {
                                // Clears a mark left by an earlier failed save once the key is
                                // empty or valid.
                                Validation.ClearInvalid(memberBinding);
                            }
                            break;
                        default:
                            if (String.IsNullOrEmpty(textBox.Text))
                            {
                                var ve = new ValidationError(new ExceptionValidationRule(),
                                                             memberBinding,
                                                             ReSI_Resources.Properties.Resources.Mandatory, null);
                                Validation.MarkInvalid(memberBinding, ve);
                                error = true;
                            }
                            else
                            {
                                // Removes any Mandatory mark from a previous attempt now that the
                                // box has text.
                                Validation.ClearInvalid(memberBinding);
                            }
                            break;
                    }
                    
                }


                // Checkbox and text values are written only once all text values pass, so the Role
                // never takes part of an edit.
                if (!error)
                {
                    // force a binding to update its source
                    foreach (var binding in _checkboxes.Select(checkBox => checkBox.GetBindingExpression(ToggleButton.IsCheckedProperty)))
                    {
                        if (binding == null) return;
                        // UpdateSource copies the control's current value into the bound Role
                        // property.
                        binding.UpdateSource();
                    }
                    // force a binding to update its source
                    foreach (var binding in _boxes.Select(textBox => textBox.GetBindingExpression(TextBox.TextProperty)))
                    {
                        if (binding == null) return;
                        binding.UpdateSource();
                    }
                    // The Type string selects the branch and the cast guards it, so only a
                    // Maintainer receives the passphrase.
                    if (role.Type == @"Maintainer")
                    {
                        var r = role as Maintainer;
                        if (r != null)
                            r.L2tpPassphrase.ClearPassphrase = L2tppwPasswordBox.Password;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception during checks or write-back is logged and the window stays open.
                Logging.Error(ex, true);
                return;
            }
            // On a validation failure the window stays open so the user can see the marked boxes.
            if (!error)
            {
                Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RoleWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Other role types leave the password box empty.
            var role = DataContext as Maintainer;
            if (role != null)
                L2tppwPasswordBox.Password = role.L2tpPassphrase.ClearPassphrase;
        }
    }
}
