/*
 * Handles the buttons and the filename box of the command list, working on the MainWindowViewModel
 * found in DataContext. Adding appends a Command whose ID comes from the view model. Removing asks
 * for confirmation, then clears the command from every SSH forwarding and L2TP target under all
 * rendezvous connections, and only then drops it from vm.Commands. Each handler returns without
 * doing anything when DataContext, the sender or its Tag is not of the expected type.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

using ReSI.Models;
using ReSI.ViewModels;
using TaskDialogInterop;

namespace ReSI.UserControls.Settings
{
    using Properties = ReSI_Resources.Properties;

    /// <summary>
    /// Interaction logic for CommandList.xaml
    /// </summary>
    public partial class CommandList : UserControl
    {
        public CommandList()
        {
            this.InitializeComponent();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MainWindowViewModel;
            if (vm == null)
                return;

            vm.Commands.Add(new Command(vm.GetFreeCommandId()));
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MainWindowViewModel;
            if (vm == null)
                return;

            var button = sender as Button;
            if (button == null)
                return;

            // Each row's button carries its Command in Tag. The Contains check stops the handler
            // for a command that is no longer in the collection.
            var command = button.Tag as Command;
            if (command == null || !vm.Commands.Contains(command))
                return;

            var taskDialogOptions = new TaskDialogOptions
            {
                Title = Properties.Resources.AskReallyRemove,
                MainInstruction = string.Format(Properties.Resources.ReallyRemove,
                    Properties.Resources.Command, command.Name),
                CustomButtons = new string[]
                                    {
                                        Properties.Resources._Yes, 
                                        Properties.Resources._No
                                    },
                MainIcon = VistaTaskDialogIcon.Information,
                Owner = Window.GetWindow(this),
            };

            var taskDialogResult = TaskDialog.Show(taskDialogOptions);
            // Button index 0 is the first custom button, Yes; any other result, such as No,
            // cancels the removal.
            if (taskDialogResult.CustomButtonResult != 0)
                return;

            // Walks every rendezvous connection, then its SSH connections, then their forwardings,
            // and keeps only the forwardings whose Command is this one. Setting them to null means
            // no forwarding still points at the command once it is removed.
            foreach (var sshForwarding in vm.RendezvousConnections
                .SelectMany(rendezvousConnection => rendezvousConnection.SshConnections,
                    (rendezvousConnection, sshConnection) => new
                    {
                        rendezvousConnection,
                        sshConnection
                    })
                .SelectMany(a => a.sshConnection.Forwardings, (a, sshForwarding) => new
                {
                    a.sshConnection,
                    sshForwarding
                })
                .Where(a => a.sshForwarding.Command == command)
                .Select(a => a.sshForwarding))
            {
                sshForwarding.Command = null;
            }

            // Does the same walk for L2TP connections and their targets, clearing every target
            // that uses this command.
            foreach (var l2tpTarget in vm.RendezvousConnections
                .SelectMany(rendezvousConnection => rendezvousConnection.L2tpConnections,
                    (rendezvousConnection, l2TpConnection) => new
                    {
                        rendezvousConnection,
                        l2TpConnection
                    })
                .SelectMany(a => a.l2TpConnection.Targets, (a, l2TpTarget) => new
                {
                    a.l2TpConnection,
                    l2TpTarget
                })
                .Where(a => a.l2TpTarget.Command == command)
                .Select(a => a.l2TpTarget))
            {
                l2tpTarget.Command = null;
            }

            // Removal comes last, after both loops have cleared every reference to the command.
            vm.Commands.Remove(command);
        }

        private void FilenameBox_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            Logging.Debug("FilenameBox_DoubleClick");
            var box = sender as TextBox;
            if (box == null)
            {
                // This is reached only when the handler is attached to something other than a
                // TextBox.
                Logging.Error("ControlIsNull", true);
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "All files (*.*)|*.*" };
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as "no file chosen".
            if (dialog.ShowDialog(Application.Current.MainWindow) != true)
                return;

            box.Text = dialog.FileName;
        }
    }
}
