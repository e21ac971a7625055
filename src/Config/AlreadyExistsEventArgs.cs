/*
 * Carries a name conflict to event handlers. The settable Rename, DoImport and ApplyToAll flags
 * let a handler return its answer on the same instance.
 */
using System;

namespace ReSI.Config
{
    public class AlreadyExistsEventArgs : EventArgs
    {
        #region "Constructors"

        public AlreadyExistsEventArgs(string what, string who, string towho)
        {
            ToWho = towho;
            // Defaults are to keep the name and import. ApplyToAll stays false unless a handler
            // sets it.
            Rename = false;
            DoImport = true;
            What = what;
            Who = who;
        }

        #endregion

        #region "Properties"

        public string What { get; set; }
        public string Who { get; set; }
        public string ToWho { get; set; }
        public bool Rename { get; set; }
        public bool DoImport { get; set; }
        public bool ApplyToAll { get; set; }

        #endregion
    }
}
