// Stand-in for TaskDialogInterop.TaskDialogResult of the WPF TaskDialog library (NuGet "TaskDialog"):
// only the results ReSI reads.
namespace TaskDialogInterop
{
    /// <summary>
    /// How a task dialog was left.
    /// </summary>
    public class TaskDialogResult
    {
        internal TaskDialogResult(int? customButtonResult, int? commandButtonResult, bool? verificationChecked)
        {
            CustomButtonResult = customButtonResult;
            CommandButtonResult = commandButtonResult;
            VerificationChecked = verificationChecked;
        }

        /// <summary>0-based index into CustomButtons; null when no custom button was chosen.</summary>
        public int? CustomButtonResult { get; private set; }

        /// <summary>0-based index into CommandButtons; null when no command button was chosen.</summary>
        public int? CommandButtonResult { get; private set; }

        /// <summary>Whether the verification box was checked; null when the dialog had none.</summary>
        public bool? VerificationChecked { get; private set; }
    }
}
