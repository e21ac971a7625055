namespace ReSI.ViewModels
{
    /// <summary>
    /// Options for the access-reason prompt; any Ask flag set to true also turns ShowOptions on.
    /// </summary>
    internal class AskReasonViewModel
    {
        #region Private

        private bool _askRecord;
        private bool _askShare;
        private bool _askAccess;

        #endregion
     
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the reason.
        /// </summary>
        /// <value>
        /// The reason.
        /// </value>
        public string Reason { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [ask reason].
        /// </summary>
        /// <value>
        /// <c>true</c> if [ask reason]; otherwise, <c>false</c>.
        /// </value>
        public bool AskReason { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [record].
        /// </summary>
        /// <value>
        /// <c>true</c> if [record]; otherwise, <c>false</c>.
        /// </value>
        public bool Record { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [ask record].
        /// </summary>
        /// <value>
        /// <c>true</c> if [ask record]; otherwise, <c>false</c>.
        /// </value>
        public bool AskRecord
        {
            get { return _askRecord; }
            set
            {
                _askRecord = value;

                // Setting this back to false never turns ShowOptions off again.
                if(value)
                {
                    ShowOptions = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="AskReasonViewModel"/> is share.
        /// </summary>
        /// <value>
        ///   <c>true</c> if share; otherwise, <c>false</c>.
        /// </value>
        public bool Share { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [ask share].
        /// </summary>
        /// <value>
        /// <c>true</c> if [ask share]; otherwise, <c>false</c>.
        /// </value>
        public bool AskShare
        {
            get { return _askShare; }
            set
            {
                _askShare = value;

                if(value)
                {
                    ShowOptions = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether access to full desktop is true.
        /// </summary>
        /// <value>
        /// <c>true</c> if [full access]; otherwise, <c>false</c>.
        /// </value>
        public bool FullAccess { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [ask access].
        /// </summary>
        /// <value>
        /// <c>true</c> if [ask access]; otherwise, <c>false</c>.
        /// </value>
        public bool AskAccess
        {
            get { return _askAccess; }
            set
            {
                _askAccess = value;

                if(value)
                {
                    ShowOptions = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [remember].
        /// </summary>
        /// <value>
        /// <c>true</c> if [remember]; otherwise, <c>false</c>.
        /// </value>
        public bool Remember { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [show options].
        /// </summary>
        /// <value>
        /// <c>true</c> if [show options]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowOptions { get; set; }

        // Neue Eigenschaften fuer einzeiligen Input
        public bool AskOneLineInput { get; set; }
        public string OneLineInput { get; set; }

        /// <summary>
        /// Gewünschte Verbindung per Dialog auswählen
        /// </summary>
        public bool Connecting { get; set; }
    }
}
