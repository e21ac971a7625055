// Stand-in for TaskDialogInterop.VistaTaskDialogIcon of the WPF TaskDialog library (NuGet "TaskDialog"):
// only the icons ReSI shows.
namespace TaskDialogInterop
{
    /// <summary>
    /// The icon shown beside the main instruction of a task dialog.
    /// </summary>
    public enum VistaTaskDialogIcon
    {
        Warning,
        Error,
        Information,
        Shield
    }
}
