namespace ReSI.Models
{
    /// <summary>
    /// A maintainer's slot on a site or forwarding, with its access right.
    /// </summary>
    public class Fuser : NotifyModel
    {
        private string _centerId;
        private string _access;
        private bool? _isConnected;
        private Maintainer _maintainer;

        /// <summary>
        /// The maintainer's ID on the server; commands name it "FUSER_{CenterID}".
        /// </summary>
        public string CenterID
        {
            get { return _centerId; }
            set { Set(ref _centerId, value); }
        }

        /// <summary>
        /// "full access" or "view-only".
        /// </summary>
        public string Access
        {
            get { return _access; }
            set { Set(ref _access, value); }
        }

        /// <summary>
        /// Null while unknown.
        /// </summary>
        public bool? IsConnected
        {
            get { return _isConnected; }
            set { Set(ref _isConnected, value); }
        }

        public Maintainer Maintainer
        {
            get { return _maintainer; }
            set { Set(ref _maintainer, value); }
        }
    }
}
