// Stand-in for VncSharp.SpecialKeys (NuGet VncSharp): the key combinations ReSI sends.
namespace VncSharp
{
    /// <summary>
    /// Keys and key combinations that the local keyboard cannot send to the remote desktop itself.
    /// </summary>
    public enum SpecialKeys
    {
        CtrlAltDel,
        CtrlEsc,
        Ctrl,
        Alt
    }
}
