#region using directives

using ReSI.Models;

#endregion

namespace ReSI.ViewModels
{
	/// <summary>
	/// Version and build strings for the about page, filled by SettingsViewModel.
	/// </summary>
	class AboutViewModel : NotifyModel
	{
		#region Fields

		string _build;
		string _version;

		#endregion Fields

		#region Properties

		/// <summary>
		/// Gets or sets Version.
		/// </summary>
		public string Version
		{
			get { return _version; }
			set { Set(ref _version, value); }
		}

		/// <summary>
		/// Gets or sets Build.
		/// </summary>
		public string Build
		{
			get { return _build; }
			set { Set(ref _build, value); }
		}

		#endregion Properties

		#region Constructors

		public AboutViewModel() { }

		#endregion Constructors
	}
}
