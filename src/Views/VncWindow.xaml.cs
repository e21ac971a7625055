/*
 * Code-behind for a VNC viewer that reaches the remote desktop through an SSH port forward
 * described by VncViewModel. On Loaded it picks the forward to use. If the configured forward is
 * not connected but has a VNC port, it builds a temporary forward to that port on a free local
 * port and marks it to be stopped on exit; otherwise it uses the configured forward as it is. With
 * a connected forward, it wires the remoteDesktop control's events and connects the control to the
 * forward's local end. Closing disconnects and disposes the control and stops a temporary forward,
 * while the key handlers keep the view model's Ctrl and Alt flags in step with the keyboard and
 * the toolbar toggles.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ReSI.Config;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.SSH;
using VncSharp;
using Cursors = System.Windows.Input.Cursors;


namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for VncWindow.xaml
    /// </summary>
    public partial class VncWindow : OwnWindow
    {
        public VncWindow()
        {
            InitializeComponent();
        }

        void VncWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as ViewModels.VncViewModel;
            if (viewmodel == null) return;
            try
            {
                // if current ssh forwarding is not connected but has a vnc port set we use a temporary forward
                if (!viewmodel.SshForwarding.IsConnected && viewmodel.SshForwarding.VncPort.HasValue)
                {
                    // Dispatcher.Invoke runs the block synchronously, so UsedSshForwarding is
                    // already set when the IsConnected check below reads it.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                                          {
                                                              // Example: a configured forward with RemotePort 8080
                                                              // and VncPort 5900 yields a temporary forward to
                                                              // remote port 5900 from a free local port. The bind
                                                              // addresses are copied from the configured forward.
                                                              Logging.Debug("Creating new Forwarding");
                        
                                                              // create new forward
                                                              viewmodel.UsedSshForwarding = new SshForwarding
                                                              {
                                                                  LocalBound = viewmodel.SshForwarding.LocalBound,
                                                                  LocalPort = Importer.FreePort(),
                                                                  RemoteBound = viewmodel.SshForwarding.RemoteBound,
                                                                  RemotePort = viewmodel.SshForwarding.VncPort.Value
                                                              };
                                                              //stop forwarding on exit, because we created it
                                                              viewmodel.StopForwardingOnExit = true;

                                                              //start forwarding
                                                              viewmodel.SshConnection.StartForwarding(viewmodel.UsedSshForwarding, false);
                                                          }), DispatcherPriority.Normal);
                }
                else
                {
                    // dont stop the forwarding on exit, because it's not managed by us
                    viewmodel.StopForwardingOnExit = false;
                    // Both properties now refer to the same object, so Closing leaves this forward
                    // running.
                    viewmodel.UsedSshForwarding = viewmodel.SshForwarding;
                }

                // if stil not connected close
                if (!viewmodel.UsedSshForwarding.IsConnected)
                {
                    // Covers a temporary forward that did not connect and a configured forward
                    // that is neither connected nor has a VncPort. Any StartException on the
                    // forward is logged later by Closing.
                    Logging.Debug("Forwarding is not Connected. Closing...");
                    Close();
                    return;
                }

                // set window title
                Title = string.Format("VNC: {0} {1}:{2}", viewmodel.UsedSshForwarding.Name, viewmodel.UsedSshForwarding.LocalBound, viewmodel.UsedSshForwarding.LocalPort);

                // handle lost connection
                remoteDesktop.ConnectionLost += remoteDesktop_ConnectionLost;

                // fires on successful connect and sets some properties
                remoteDesktop.ConnectComplete += (o, args) =>
                                                 {
                                                     // Runs once the control reports a completed
                                                     // connection. Both this handler and the Scaled
                                                     // handler below are attached to ConnectComplete.
                                                     Logging.Info(ReSI_Resources.Properties.Resources.VNCConnected, viewmodel.UsedSshForwarding.LocalBound,
                                                                  viewmodel.UsedSshForwarding.LocalPort);
                                                     viewmodel.IsConnecting = false;
                                                     viewmodel.IsConnected = true;
                                                 };
                // The control talks only to the local end of the forward: VncPort is the forward's
                // LocalPort, and Connect below gets LocalBound as its host.
                remoteDesktop.VncPort = (int) viewmodel.UsedSshForwarding.LocalPort;

                // IsConnecting stays true until ConnectComplete sets it to false, or the catch
                // block resets it.
                viewmodel.IsConnecting = true;

                // actual connection (blocking)
                remoteDesktop.ConnectComplete += (o, args) =>
                                                    {
                                                        // Example: a 1280x800 desktop in a 1024x768 control
                                                        // gives Scaled = true, because it is larger in
                                                        // either dimension.
                                                        viewmodel.Scaled = args.DesktopHeight > remoteDesktop.Height ||
                                                                            args.DesktopWidth > remoteDesktop.Width;
                                                    };
                viewmodel.RemoteDesktop = remoteDesktop;
                // Connect gets the current Scaled value, and the ConnectComplete handler then
                // recomputes Scaled from the actual desktop size.
                remoteDesktop.Connect(viewmodel.UsedSshForwarding.LocalBound, viewmodel.ViewOnly, viewmodel.Scaled);
            }
            catch (Exception exception)
            {
                // Any failure while choosing the forward or connecting resets both flags and
                // closes the window, which runs the Closing cleanup.
                Logging.Error(string.Format("Unable to connect to VNC host.\n\n{0}", exception.Message), exception);
                viewmodel.IsConnecting = false;
                viewmodel.IsConnected = false;
                Close();
            }
        }

        void remoteDesktop_ConnectionLost(object sender, EventArgs e)
        {
            Logging.Error(ReSI_Resources.Properties.Resources.VNCLostConnection);
            // Closing the window runs the same cleanup as a close by the user.
            Close();
        }

        void VncWindow_OnClosing(object sender, CancelEventArgs e)
        {
            var viewmodel = DataContext as ViewModels.VncViewModel;
            if (viewmodel == null) return;

            // IsConnecting is true for the whole teardown and is set back to false at its end.
            viewmodel.IsConnecting = true;
            if (remoteDesktop != null && remoteDesktop.IsConnected)
            {
                // The modifier flags are cleared so that no Ctrl or Alt stays marked as held.
                viewmodel.AltIsPressed = false;
                viewmodel.CtrlIsPressed = false;
                // Detached before disconnecting so that, should Disconnect raise ConnectionLost,
                // no error is logged and Close is not called a second time.
                remoteDesktop.ConnectionLost -= remoteDesktop_ConnectionLost;
                remoteDesktop.Disconnect();
                viewmodel.IsConnected = false;
            }

            if (remoteDesktop != null) remoteDesktop.Dispose();
            // if forwarding was created for this window, stop it on exit
            if (viewmodel.StopForwardingOnExit)
            {
                // Only a forward created in VncWindow_OnLoaded is stopped; a configured forward
                // keeps running.
                viewmodel.SshConnection.StopForwarding(viewmodel.UsedSshForwarding, false);
            }
            viewmodel.IsConnecting = false;
            // A start failure stored on the forward is logged only now, at close.
            if (viewmodel.UsedSshForwarding.StartException != null) Logging.Error(viewmodel.UsedSshForwarding.StartException);
        }

        void SpecialKey_OnClick(object sender, RoutedEventArgs e)
        {
            // Toolbar clicks are ignored while there is no connected session.
            if (remoteDesktop == null || !remoteDesktop.IsConnected) return;

            var clickedItem = sender as ToggleButton;
            if (clickedItem == null) return;

            // The button's Tag names the action. Matching is case-insensitive, and a name with no
            // case sends no key but still refocuses the control.
            var commandString = clickedItem.Tag as string;
            if (String.IsNullOrEmpty(commandString)) return;

            var viewmodel = DataContext as ViewModels.VncViewModel;
            if (viewmodel == null) return;

            //ToggleButtons are not checked when sent from code behind. So treat that case inverted...
            var down = !clickedItem.IsChecked.HasValue || !clickedItem.IsChecked.Value;
            // Example: a user click that checks the toggle gives IsChecked true, so down is false,
            // and Ctrl, Alt or Scaled is then set to true.
            Logging.Debug("Sending VNC Special Key: {0} ({1})", commandString, down);
            switch (commandString.ToLower())
            {
                case "ctrlaltdel":
                    viewmodel.AltIsPressed = false;
                    viewmodel.CtrlIsPressed = false;
                    // Ctrl+Alt+Del is sent as a single combination, so the held Ctrl and Alt flags
                    // are cleared first and the toggle is unchecked again.
                    remoteDesktop.SendSpecialKeys(SpecialKeys.CtrlAltDel);
                    clickedItem.IsChecked = false;
                    break;
                case "ctrlesc":
                    viewmodel.AltIsPressed = false;
                    viewmodel.CtrlIsPressed = false;
                    // Same handling as Ctrl+Alt+Del, for Ctrl+Esc.
                    remoteDesktop.SendSpecialKeys(SpecialKeys.CtrlEsc);
                    clickedItem.IsChecked = false;
                    break;
                case "ctrl":
                    viewmodel.CtrlIsPressed = !down;
                    break;
                case "alt":
                    viewmodel.AltIsPressed = !down;
                    break;
                case "scaled":
                    viewmodel.Scaled = !down;
                    break;
            }

            // set focus back to reset input cache
            remoteDesktop.Focus();
        }

        void VncWindow_OnKey(object sender, KeyEventArgs e)
        {
            var viewmodel = DataContext as ViewModels.VncViewModel;
            if (viewmodel == null) return;

            // With Alt held, WPF reports keys as Key.System and puts the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            switch (key)
            {
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    // Example: pressing either Ctrl key sets CtrlIsPressed true, and releasing it
                    // sets the flag false.
                    viewmodel.CtrlIsPressed = e.IsDown;
                    // handled, so the key event does not cause CtrlIsPressed to be reset
                    e.Handled = true;
                    break;
                case Key.LeftAlt:
                    // For Alt only the left key is matched; both Ctrl keys are matched above.
                    viewmodel.AltIsPressed = e.IsDown;
                    // handled, so the key event does not cause AltIsPressed to be reset
                    e.Handled = true;
                    break;
            }
        }

        void VncWindow_Deactivated(object sender, EventArgs e)
        {
            var viewmodel = DataContext as ViewModels.VncViewModel;
            if (viewmodel == null) return;

            // Losing activation clears both flags, since a key release while another window is
            // active does not reach this window.
            viewmodel.AltIsPressed = false;
            viewmodel.CtrlIsPressed = false;
        }

    }

}
