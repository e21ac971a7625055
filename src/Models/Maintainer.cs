using ReSI.L2TP;

namespace ReSI.Models
{
    /// <summary>
    /// A role that opens site sessions: SSH tunnels and L2TP connections.
    /// </summary>
    public class Maintainer : Role
    {
        private L2tpPassphrase _l2tpPassphrase;

        public Maintainer()
        {
            L2tpPassphrase = new L2tpPassphrase();
        }

        /// <summary>
        /// The L2TP password, stored encrypted with the config password; never null after
        /// construction.
        /// </summary>
        public L2tpPassphrase L2tpPassphrase
        {
            get { return _l2tpPassphrase; }
            set
            {
                Set(ref _l2tpPassphrase, value);
                if (_l2tpPassphrase == null)
                    return;
                _l2tpPassphrase.ObjectChanged -= RaiseObjectChanged;
                _l2tpPassphrase.ObjectChanged += RaiseObjectChanged;
            }
        }

        public override string Type
        {
            get { return "Maintainer"; }
        }
    }
}
