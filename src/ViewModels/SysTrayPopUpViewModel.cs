/*
 * Holds the severity, header and message of one tray pop-up as plain properties. It raises no
 * change notifications, so later changes are not pushed to bound views.
 */
#region using directives

using ReSI.Models;

#endregion

namespace ReSI.ViewModels
{
    class SysTrayPopUpViewModel
    {
        #region Constructors

        public SysTrayPopUpViewModel() { }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets Severity.
        /// </summary>
        public LoggingSeverity Severity { get; set;}

        public string Header { get; set; }
        public string Message { get; set; }

        #endregion Properties
    }
}
