/*
 * Holds the state of a VNC remote desktop view and passes view-only mode, scaling and held Ctrl
 * and Alt keys on to the RemoteDesktop control. Key and view-only changes act only when Set
 * reports an actual change, and they need RemoteDesktop to be set first. Label texts come from the
 * localized resources.
 */
using ReSI.Models;
using ReSI.SSH;
using ReSI_Resources.Properties;
using VncSharp;

namespace ReSI.ViewModels
{
    internal class VncViewModel : NotifyModel
    {
        private bool _isconnecting;
        private bool _viewonly;
        private bool _isConnected;
        private bool _ctrlIsPressed;
        private bool _altIsPressed;
        private bool _scaled;

        public SshConnection SshConnection { get; set; }
        public SshForwarding SshForwarding { get; set; }
        public SshForwarding UsedSshForwarding { get; set; }
        public RemoteDesktop RemoteDesktop { get; set; }
        public bool StopForwardingOnExit { get; set; }

        public bool IsConnecting
        {
            get { return _isconnecting; }
            set { Set(ref _isconnecting, value); }
        }

        public bool ViewOnly
        {
            get { return _viewonly; }
            set
            {
                // Set
                if (Set(ref _viewonly, value))
                {
                    // On change
                    if (RemoteDesktop != null)
                    {
                        // Reset on changed to view only
                        if (value)
                        {
                            // Switching to view-only first clears held Ctrl and Alt, which sends
                            // their release only if they were down. It then sends a release for
                            // both again, so no modifier stays held on the remote side.
                            AltIsPressed = false;
                            CtrlIsPressed = false;

                            RemoteDesktop.SendSpecialKeys(SpecialKeys.Ctrl, true);
                            RemoteDesktop.SendSpecialKeys(SpecialKeys.Alt, true);
                        }

                        // Change mode
                        RemoteDesktop.SetInputMode(_viewonly);
                        // Focus goes back to the desktop control after the mode change.
                        RemoteDesktop.Focus();
                    }
                }
            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            set { Set(ref _isConnected, value); }
        }
        
        public bool CtrlIsPressed
        {
            get { return _ctrlIsPressed; }
            set
            {
                // Without a RemoteDesktop the assignment is dropped and the flag keeps its old
                // value.
                if (RemoteDesktop == null)
                {
                    return;
                }

                // Sends only on an actual change and passes the inverse of the new state: pressing
                // sends false, and releasing sends true.
                if (Set(ref _ctrlIsPressed, value))
                {
                    // Send key strokes
                    RemoteDesktop.SendSpecialKeys(SpecialKeys.Ctrl, !_ctrlIsPressed);
                }
            }
        }

        public bool AltIsPressed
        {
            get { return _altIsPressed; }
            set
            {
                if (RemoteDesktop == null)
                {
                    return;
                }

                if (Set(ref _altIsPressed, value))
                {
                    // Send key strokes
                    RemoteDesktop.SendSpecialKeys(SpecialKeys.Alt, !_altIsPressed);
                }
            }
        }

        public bool Scaled
        {
            get { return _scaled; }
            set
            {
                // Unlike the key properties, scaling is pushed to the control on every assignment,
                // changed or not.
                Set(ref _scaled, value);

                if (RemoteDesktop != null)
                {
                    RemoteDesktop.SetScalingMode(_scaled);
                }
            }
        }

        // Localisation properties
        public string ViewOnlyText
        {
            // Each label text is read from the resources on every get.
            get { return Resources.ViewOnly; }
        }

        public string CtrlAltDelText
        {
            get { return Resources.CtrlAltDel; }
        }

        public string CtrlText
        {
            get { return Resources.Ctrl; }
        }

        public string AltText
        {
            get { return Resources.Alt; }
        }

        public string WorkingText
        {
            get { return Resources.Working; }
        }

        public string ScaleText
        {
            get { return Resources.Scale; }
        }
       
    }
}
