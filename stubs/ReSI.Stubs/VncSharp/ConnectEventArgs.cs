// Stand-in for VncSharp.ConnectEventArgs (NuGet VncSharp): the desktop size reported on connect.
using System;

namespace VncSharp
{
    /// <summary>
    /// Data of RemoteDesktop.ConnectComplete.
    /// </summary>
    public class ConnectEventArgs : EventArgs
    {
        public ConnectEventArgs(int desktopWidth, int desktopHeight)
        {
            DesktopWidth = desktopWidth;
            DesktopHeight = desktopHeight;
        }

        /// <summary>Width of the remote desktop in pixels.</summary>
        public int DesktopWidth { get; private set; }

        /// <summary>Height of the remote desktop in pixels.</summary>
        public int DesktopHeight { get; private set; }
    }
}
