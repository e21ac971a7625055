// Stand-in for TaskDialogInterop.TaskDialogOptions of the WPF TaskDialog library (NuGet "TaskDialog"):
// only the fields ReSI sets.
using System.Windows;

namespace TaskDialogInterop
{
    /// <summary>
    /// What a task dialog shows. A struct with public fields, so callers fill it in an object
    /// initializer and append to its texts afterwards.
    /// </summary>
    public struct TaskDialogOptions
    {
        /// <summary>The window the dialog belongs to; ignored while that window has no handle.</summary>
        public Window Owner;

        /// <summary>The window caption.</summary>
        public string Title;

        /// <summary>The large text at the top.</summary>
        public string MainInstruction;

        /// <summary>The text below the main instruction.</summary>
        public string Content;

        /// <summary>Details shown in a collapsed section.</summary>
        public string ExpandedInfo;

        /// <summary>Puts the details section below the buttons instead of below the content.</summary>
        public bool ExpandToFooter;

        /// <summary>Lets the dialog be closed (Escape, the close box) without choosing a button.</summary>
        public bool AllowDialogCancellation;

        /// <summary>Buttons in a row at the bottom; the result gives the index of the chosen one.</summary>
        public string[] CustomButtons;

        /// <summary>Large buttons stacked below the content; the result gives the index of the chosen one.</summary>
        public string[] CommandButtons;

        /// <summary>The text of a check box at the bottom; no check box when empty.</summary>
        public string VerificationText;

        /// <summary>The icon beside the main instruction.</summary>
        public VistaTaskDialogIcon MainIcon;
    }
}
