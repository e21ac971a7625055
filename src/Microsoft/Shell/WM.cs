namespace Microsoft.Shell
{
    /// <summary>
    /// Windows message identifiers, as NativeMethods.MessageHandler receives them. Nothing in the
    /// program names a message yet, so none is listed.
    /// </summary>
    internal enum WM : uint
    {
    }
}
