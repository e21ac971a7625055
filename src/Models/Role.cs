using System.Collections.ObjectModel;
using System.Xml.Serialization;
using ReSI.SSH;

namespace ReSI.Models
{
    /// <summary>
    /// A login a connection is made with: a maintainer (site sessions with tunnels) or an
    /// operator (the site list). IDs are unique per list, names across both lists.
    /// </summary>
    public abstract class Role : NotifyModel
    {
        private int _id;
        private string _name;
        private string _loginname;
        private bool _isLdap;
        private bool _useSmartCard;
        private bool _stopOnSmartcardRemove;
        private SshPrivateKey _privateKey;

        protected Role()
        {
            PrivateKey = new SshPrivateKey();
            RememberedRecordingFbzList = new ObservableCollection<RememberedFbz>();
            RememberedRecordingFbzList.CollectionChanged += UpdateListEvents<RememberedFbz>;
        }

        public int ID
        {
            get { return _id; }
            set { Set(ref _id, value); }
        }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        /// <summary>
        /// The SSH user name (and the L2TP user name of a maintainer).
        /// </summary>
        public string Loginname
        {
            get { return _loginname; }
            set { Set(ref _loginname, value); }
        }

        public bool IsLdap
        {
            get { return _isLdap; }
            set { Set(ref _isLdap, value); }
        }

        public bool UseSmartCard
        {
            get { return _useSmartCard; }
            set { Set(ref _useSmartCard, value); }
        }

        public bool StopOnSmartcardRemove
        {
            get { return _stopOnSmartcardRemove; }
            set { Set(ref _stopOnSmartcardRemove, value); }
        }

        /// <summary>
        /// The key, stored encrypted with the config password; never null after construction.
        /// </summary>
        public SshPrivateKey PrivateKey
        {
            get { return _privateKey; }
            set
            {
                Set(ref _privateKey, value);
                if (_privateKey == null)
                    return;
                _privateKey.ObjectChanged -= RaiseObjectChanged;
                _privateKey.ObjectChanged += RaiseObjectChanged;
            }
        }

        /// <summary>
        /// Recording disclaimers this role approved, matched by connection, forwarding and the
        /// disclaimer's checksum.
        /// </summary>
        public ObservableCollection<RememberedFbz> RememberedRecordingFbzList { get; set; }

        /// <summary>
        /// "Maintainer" or "Operator".
        /// </summary>
        [XmlIgnore]
        public abstract string Type { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
