/*
 * Code-behind for the L2TP connection view. On load it fills the password box from the view
 * model's PSK and subscribes to the view model's property changes. When Filter changes, it
 * installs a filter predicate on the default collection view of the targets. Button clicks start
 * the command of the target held in the button's Tag, and the password box writes its text back to
 * the PSK.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ReSI.L2TP;
using ReSI.ViewModels;
using System;
using System.ComponentModel;
using System.Windows.Threading;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using ReSI.Models;


namespace ReSI.UserControls
{
    /// <summary>
    /// Interaction logic for L2tpConnectionView.xaml
    /// </summary>
    public partial class L2tpConnectionView : UserControl
    {
        public L2tpConnectionView()
        {
            InitializeComponent();
        }

        private void CommandButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
            {
                Logging.Error("ButtonNull", true);
                return;
            }

            var tag = button.Tag;

            // Only an L2tpTarget tag is acted on; any other tag type is logged as an error.
            if (tag is L2tpTarget) {
                var target = tag as L2tpTarget;
                if (target.Command == null) {
                    Logging.Error("CommandNull", true);
                    return;
                }

                // The target passes itself to its own command's Start.
                target.Command.Start(target);
                return;
            }
            Logging.Error("Unexpected Object-Type: " + tag.GetType(), true);
        }

        private void L2tpConnectionView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as L2tpConnectionViewModel;
            if (vm == null)
                return;
            
            // The box is filled in code because PasswordBox.Password is not a dependency property
            // and cannot be bound.
            L2tpPskBox.Password = vm.L2tpConnection.PSK.ClearPassphrase;

            // Subscribed on every Loaded; the handler is removed first, so reloading the control
            // does not add another one.
            vm.PropertyChanged -= vm_PropertyChanged;
            vm.PropertyChanged += vm_PropertyChanged;
        }

        void vm_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // BeginInvoke queues the update to run on the UI thread, whatever thread raised
            // PropertyChanged.
            Application.Current.Dispatcher.BeginInvoke(
                (Action)(() => {
                    var vm = DataContext as L2tpConnectionViewModel;
                    if (e.PropertyName != "Filter" || vm == null) return;

                    var collectionView = CollectionViewSource.GetDefaultView(vm.L2tpConnection.Targets);
                    // Reads the new Filter value by reflection, using the property named in the
                    // event. The text is captured once here, so the predicate below keeps the
                    // value from this change.
                    var value = vm.GetType().GetProperty(e.PropertyName).GetValue(vm, null).ToString();

                    // Assigning Filter makes the view re-evaluate every target. An exception
                    // inside FilterHelper hides that one item instead of breaking the view.
                    collectionView.Filter = (w) => {
                        try {
                            // Property paths matched against the text; Command.Name reaches into
                            // the target's command.
                            string[] properties = new string[] { "Address" , "Name", "Description", "Command.Name" };
                            return FilterHelper.Filter(w as L2tpTarget, properties, value);
                        } catch (Exception ex) {
                            Logging.Error(ex, true);
                            return false;
                        }
                    };
                }));
        }

        private void L2tpPskBox_SavePassword(object sender, RoutedEventArgs e)
        {
            Logging.Debug("L2tpPskBox_SavePassword");

            var vm = DataContext as L2tpConnectionViewModel;
            if (vm == null)
                return;
            
            // Stores the box's cleartext back into the connection's PSK.
            vm.L2tpConnection.PSK.ClearPassphrase = L2tpPskBox.Password;
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e) {
            var vm = DataContext as L2tpConnectionViewModel;
            if (vm == null)
                return;

            // If the view model raises PropertyChanged for Filter, vm_PropertyChanged replaces the
            // predicate with one for the empty text.
            vm.Filter = string.Empty;
        }
    }
}
