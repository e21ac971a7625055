using System;
using System.Windows.Forms;

namespace ReSI.Helpers
{
    /// <summary>
    /// A window handle as WinForms dialogs take their owner.
    /// </summary>
    public sealed class Win32Window : IWin32Window
    {
        public Win32Window(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }
    }
}
