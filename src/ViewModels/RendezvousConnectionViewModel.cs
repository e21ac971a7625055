/*
 * Wraps one RendezvousConnection for selection. AllConnections joins its SSH and L2TP connections
 * into a single object list, SSH ones first, and the constructor preselects the first entry when
 * there is any.
 */
#region using directives

using System.Collections.Generic;
using System.Linq;
using ReSI.Models;

#endregion

namespace ReSI.ViewModels
{
	public class RendezvousConnectionViewModel : NotifyModel
	{
		#region Fields


		private RendezvousConnection _rendezvousConnection;
		private object _selectedConnection;

		#endregion Fields

		#region Properties

		public RendezvousConnection RendezvousConnection
		{
			get { return _rendezvousConnection; }
			set { Set(ref _rendezvousConnection, value); }
		}

		public List<object> AllConnections
		{
			get
			{
				// A new list is built on each read, so changes to the source collections show only
				// on the next get.
				return RendezvousConnection.SshConnections.Concat<object>(RendezvousConnection.L2tpConnections).ToList();
			}
		}

		public object SelectedConnection
		{
			get { return _selectedConnection; }
			set { Set(ref _selectedConnection, value); }
		}

		#endregion Properties

		#region Constructors

		public RendezvousConnectionViewModel(RendezvousConnection rendezvousConnection)
		{
			RendezvousConnection = rendezvousConnection;
			if (AllConnections.Any())
				SelectedConnection = AllConnections.First();
		}

		#endregion Constructors
	}
}
