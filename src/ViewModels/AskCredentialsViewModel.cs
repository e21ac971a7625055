#region using directives

using System.Security;
using ReSI.Models;

#endregion

namespace ReSI.ViewModels
{
	/// <summary>
	/// Options for the credentials dialog; the constructor sets defaults.
	/// </summary>
	public class AskCredentialsViewModel : NotifyModel
	{
		#region Fields

		bool _enableClose;
		bool _enableCancel;
		string _errorText;
		string _hintText;
		bool _cancel;
		bool _allowEmpty;

		#endregion Fields

		#region Properties

		/// <summary>
		/// Gets or sets Text.
		/// </summary>
		public string Text
		{
			get; set;
		}

		/// <summary>
		/// Gets or sets Title.
		/// </summary>
		public string Title
		{
			get; set;
		}
		/// <summary>
		/// Gets or sets Password.
		/// </summary>
		public SecureString Password
		{
			get; set;
		}

		/// <summary>
		/// Gets or sets AskForSave.
		/// </summary>
		public bool AskForSave
		{
			get; set;
		}

		/// <summary>
		/// Gets or sets SavePassword.
		/// </summary>
		public bool SavePassword
		{
			get; set;
		}

		/// <summary>
		/// Gets or sets RequireConfirmation.
		/// </summary>
		public bool RequireConfirmation
		{
			get; set;
		}

		public bool EnableClose
		{
			get { return _enableClose; }
			set { Set(ref _enableClose, value); }
		}

		public bool EnableCancel
		{
			get { return _enableCancel; }
			set { Set(ref _enableCancel, value); }
		}

		public string ErrorText
		{
			get { return _errorText; }
			set { Set(ref _errorText, value); }
		}

		public string HintText
		{
			get { return _hintText; }
			set { Set(ref _hintText, value); }
		}

		public bool Cancel
		{
			get { return _cancel; }
			set { Set(ref _cancel, value); }
		}

		/// <summary>
		/// Gets or sets AllowEmpty.
		/// </summary>
		public bool AllowEmpty
		{
			get { return _allowEmpty; }
			set { Set(ref _allowEmpty, value); }
		}

		#endregion Properties

		#region Constructors

		public AskCredentialsViewModel()
		{
			AskForSave = false;
			SavePassword = false;
			RequireConfirmation = false;
			// By default the dialog can be closed but not cancelled, nothing is offered for saving
			// and an empty password is accepted.
			EnableClose = true;
			EnableCancel = false;
			AllowEmpty = true;
		}

		#endregion Constructors
	}
}
