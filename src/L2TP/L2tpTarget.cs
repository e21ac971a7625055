using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using ReSI.Annotations;
using ReSI.Models;


namespace ReSI.L2TP
{
	/// <summary>
	///   Representating a L2TP Target (Machine at the end of a L2TP connection).
	/// </summary>
	public class L2tpTarget : NotifyModel
	{
		#region Fields
		private string _address;
		private bool _autostartCommand;
		private Command _command;
		private int? _commandId;
		private string _name;
		private string _desc;
		private string _fusername;
		private string _fuserdesc;
		private uint _port;
		private string _pluginName;
		#endregion
		#region Properties

		/// <summary>
		///   Address of the L2TP Target.
		/// </summary>
		public string Address
		{
			get
			{
				return _address;
			}
			set
			{
				Set(ref _address, value, true);
			}
		}

		/// <summary>
		///   TCP-Port of the L2TP Target.
		/// </summary>
		public uint Port
		{
			get
			{
				return _port;
			}
			set
			{
				Set(ref _port, value, true);
			}
		}

		/// <summary>
		///   ID of the assigned command.
		/// </summary>
		public int? CommandId
		{
			get
			{
				return _commandId;
			}
			set
			{
				Set(ref _commandId, value, true);
			}
		}
		/// <summary>
		///   The command assigned to the target.
		/// </summary>
		[XmlIgnore]
		public Command Command
		{
			get
			{
				return _command;
			}
			set
			{
				if (_command != null)
					_command.ObjectChanged -= RaiseObjectChanged;
				Set(ref _command, value, true);
				// Plugin commands are stored by PluginName with CommandId cleared, and regular
				// commands by CommandId with PluginName cleared, so at most one of the two
				// identifies the command at any time.
				if (_command != null && _command.IsPlugin)
				{
					PluginName = _command.Name;
					CommandId = null;
				}
				else
				{
					PluginName = null;
					if (_command == null)
					{
						// A null command clears both CommandId and PluginName, which leaves the
						// target with no assigned command.
						CommandId = null;
					}
					else
					{
						CommandId = _command.ID;
						// Unsubscribing before subscribing keeps a single handler when the same
						// command is assigned more than once, so one change in the command raises
						// ObjectChanged on this target only once.
						_command.ObjectChanged -= RaiseObjectChanged;
						_command.ObjectChanged += RaiseObjectChanged;
					}
				}
			}
		}

		public string PluginName
		{
			get
			{
				return _pluginName;
			}
			set
			{
				Set(ref _pluginName, value, true);
			}
		}

		/// <summary>
		///   Command will be autostarted after L2TP Connection is established
		/// </summary>
		public bool AutostartCommand
		{
			get
			{
				return _autostartCommand;
			}
			set
			{
				Set(ref _autostartCommand, value, true);
			}
		}

		/// <summary>
		///   Name of the L2TP Target.
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				Set(ref _name, value, true);
			}
		}

		/// <summary>
		///   Description of the L2TP Target.
		/// </summary>
		public string Description
		{
			get
			{
				return _desc;
			}
			set
			{
				Set(ref _desc, value, true);
			}
		}

		/// <summary>
		///   Optional Username for the Targets Client (Information only).
		/// </summary>
		public string FuserName
		{
			get
			{
				return _fusername;
			}
			set
			{
				Set(ref _fusername, value, true);
			}
		}

		/// <summary>
		///   Additional Information about the Client (Information only).
		/// </summary>
		public string FuserDescription
		{
			get
			{
				return _fuserdesc;
			}
			set
			{
				Set(ref _fuserdesc, value, true);
			}
		}
		#endregion

		#region ConstructorRegion

		/// <summary>
		///   Initializes a new instance of the <see cref="L2tpTarget" /> class.
		/// </summary>
		public L2tpTarget()
		{
			// Name and Description start as empty strings rather than null, so bindings and string
			// operations on a new target see a value.
			Name = string.Empty;
			Description = string.Empty;
		}

		#endregion

	}
}
