using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using ReSI.L2TP;
using ReSI.SSH;

namespace ReSI.Models
{
    /// <summary>
    /// A site: its SSH and L2TP connections and the role they are opened with. The role is stored
    /// by ID and resolved again after loading (MainWindowViewModel.ResolveIds).
    /// </summary>
    public class RendezvousConnection : NotifyModel, IDisposable
    {
        private int _id;
        private string _name;
        private string _centerId;
        private int? _maintainerId;
        private int? _operatorId;
        private Maintainer _maintainer;
        private Operator _operator;

        public RendezvousConnection()
        {
            SshConnections = new ObservableCollection<SshConnection>();
            SshConnections.CollectionChanged += UpdateListEvents<SshConnection>;
            L2tpConnections = new ObservableCollection<L2tpConnection>();
            L2tpConnections.CollectionChanged += UpdateListEvents<L2tpConnection>;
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
        /// The site's ID on the rendezvous server.
        /// </summary>
        public string CenterID
        {
            get { return _centerId; }
            set { Set(ref _centerId, value); }
        }

        /// <summary>
        /// ID of the maintainer, ONLY used for serialisation
        /// </summary>
        public int? MaintainerId
        {
            get { return _maintainerId; }
            set { Set(ref _maintainerId, value); }
        }

        /// <summary>
        /// ID of the operator, ONLY used for serialisation
        /// </summary>
        public int? OperatorId
        {
            get { return _operatorId; }
            set { Set(ref _operatorId, value); }
        }

        /// <summary>
        /// Setting the maintainer keeps MaintainerId in step.
        /// </summary>
        [XmlIgnore]
        public Maintainer Maintainer
        {
            get { return _maintainer; }
            set
            {
                Set(ref _maintainer, value);
                MaintainerId = _maintainer == null ? (int?)null : _maintainer.ID;
            }
        }

        /// <summary>
        /// Setting the operator keeps OperatorId in step.
        /// </summary>
        [XmlIgnore]
        public Operator Operator
        {
            get { return _operator; }
            set
            {
                Set(ref _operator, value);
                OperatorId = _operator == null ? (int?)null : _operator.ID;
            }
        }

        public ObservableCollection<SshConnection> SshConnections { get; set; }

        public ObservableCollection<L2tpConnection> L2tpConnections { get; set; }

        /// <summary>
        /// Unhooks the connections' change events. Name and roles stay readable afterwards.
        /// </summary>
        public void Dispose()
        {
            SshConnections.CollectionChanged -= UpdateListEvents<SshConnection>;
            L2tpConnections.CollectionChanged -= UpdateListEvents<L2tpConnection>;
            foreach (SshConnection sshConnection in SshConnections)
                sshConnection.ObjectChanged -= RaiseObjectChanged;
            foreach (L2tpConnection l2tpConnection in L2tpConnections)
                l2tpConnection.ObjectChanged -= RaiseObjectChanged;
        }

        /// <summary>
        /// Connections are the same site when their IDs match, also across two loaded configs.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as RendezvousConnection;
            return other != null && other.ID == ID;
        }

        public override int GetHashCode()
        {
            return ID;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
