using System;
using System.Collections.ObjectModel;
using ReSI.SSH;

namespace ReSI.Models
{
    /// <summary>
    /// A site (Fernbedienzugang) on a rendezvous server as an operator sees it: its maintainers,
    /// its forwardings and the state of its session.
    /// </summary>
    public class FBZ : NotifyModel
    {
        private int _id;
        private string _name;
        private string _description;
        private bool _isConnected;
        private bool _isConnecting;
        private DateTime? _deadline;
        private int _deadlineAdjustment;

        public FBZ()
        {
            Forwardings = new ObservableCollection<SshForwarding>();
            Fusers = new ObservableCollection<Fuser>();
        }

        /// <summary>
        /// The site's ID on the server, used in its commands ("fbzstart ID", ...).
        /// </summary>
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

        public string Description
        {
            get { return _description; }
            set { Set(ref _description, value); }
        }

        /// <summary>
        /// True while a session of the site runs.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set { Set(ref _isConnected, value); }
        }

        /// <summary>
        /// True while a start or stop command for the site runs.
        /// </summary>
        public bool IsConnecting
        {
            get { return _isConnecting; }
            set { Set(ref _isConnecting, value); }
        }

        /// <summary>
        /// When the running session ends; null without a session.
        /// </summary>
        public DateTime? Deadline
        {
            get { return _deadline; }
            set { Set(ref _deadline, value); }
        }

        /// <summary>
        /// Minutes by which the operator moves the deadline.
        /// </summary>
        public int DeadlineAdjustment
        {
            get { return _deadlineAdjustment; }
            set { Set(ref _deadlineAdjustment, value); }
        }

        public ObservableCollection<SshForwarding> Forwardings { get; private set; }

        public ObservableCollection<Fuser> Fusers { get; private set; }
    }
}
