/*
 * Handles showing and removing roles in the settings list. ShowUser opens a modal RoleWindow for
 * the Role held in the sender's Tag. RemoveRole_Click refuses to remove a maintainer or operator
 * whose ID is still used by any rendezvous connection. Otherwise it asks for confirmation, removes
 * the role from the matching view-model collection and logs the removal.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using ReSI.Models;
using ReSI.ViewModels;
using ReSI.Views;
using TaskDialogInterop;

namespace ReSI.UserControls.Settings
{
    using Properties = ReSI_Resources.Properties;

    /// <summary>
    /// Interaction logic for RolesList.xaml
    /// </summary>
    public partial class RolesList : UserControl
    {
        public RolesList()
        {
            this.InitializeComponent();
        }

        private void ShowUser(object sender, RoutedEventArgs e)
        {
            var ctrl = sender as Control;
            if (ctrl == null)
                return;

            var role = ctrl.Tag as Role;
            if (role == null)
                return;

            // The role from Tag itself becomes the window's DataContext. ShowDialog blocks until
            // the window closes.
            var roleWindow = new RoleWindow { DataContext = role, Owner = Window.GetWindow(this) };
            roleWindow.ShowDialog();
        }

        private void RemoveRole_Click(object sender, RoutedEventArgs e)
        {
            // This is a direct cast, so a DataContext of another type throws instead of returning;
            // the null check only covers an empty DataContext.
            var vm = (MainWindowViewModel)DataContext;
            if (vm == null)
                return;

            var mi = sender as MenuItem;
            if (mi == null)
            {
                Logging.Error("MenuItemNull", true);
                return;
            }

            var role = mi.Tag as Role;
            if (role == null)
            {
                Logging.Error("TagNull", true);
                return;
            }

            // A maintainer is checked against MaintainerId and an operator against OperatorId. For
            // example, a maintainer with ID 3 is kept if any connection has MaintainerId 3. A role
            // that is neither type passes both checks.
            if (role is Maintainer && vm.RendezvousConnections.Any(r => r.MaintainerId == role.ID))
            {
                Logging.Error(Properties.Resources.RoleStillUsed, true);
                return;
            }

            if (role is Operator && vm.RendezvousConnections.Any(r => r.OperatorId == role.ID))
            {
                Logging.Error(Properties.Resources.RoleStillUsed, true);
                return;
            }


            var taskDialogOptions = new TaskDialogOptions
            {
                Title = Properties.Resources.AskReallyRemove,
                MainInstruction = string.Format(Properties.Resources.ReallyRemove, Properties.Resources.Role, role.Name),
                CustomButtons = new string[]
                                    {
                                        Properties.Resources._Yes, 
                                        Properties.Resources._No
                                    },
                MainIcon = VistaTaskDialogIcon.Information,
                Owner = Window.GetWindow(this),
            };

            var taskDialogResult = TaskDialog.Show(taskDialogOptions);
            // Index 0 is Yes; anything else stops the removal before any list is changed.
            if (taskDialogResult.CustomButtonResult != 0)
                return;

            // The role's runtime type decides which collection it is removed from.
            if (role is Maintainer)
            {
                vm.Maintainers.Remove(role as Maintainer);
            }
            if (role is Operator)
            {
                vm.Operators.Remove(role as Operator);
            }

            // The Info message is logged whether or not Remove actually found the role.
            Logging.Info(string.Format(Properties.Resources.Removed, Properties.Resources.Role, role.Name));
        }
    }
}
