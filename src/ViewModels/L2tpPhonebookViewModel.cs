/*
 * Opens a phone book file named ReSI-Phonebook, placed in the temp folder when the app environment
 * is read-only and in the ReSI folder otherwise.
 */
#region using directives

using System.IO;
using DotRas;

#endregion

namespace ReSI.ViewModels
{
	class L2tpPhonebookViewModel
	{
		#region Properties

		public RasPhoneBook PhoneBook { get; set; }

		#endregion Properties

		#region Constructors

		public L2tpPhonebookViewModel()
		{
			PhoneBook = new RasPhoneBook();
			var phoneBookPath = Path.Combine(AppEnvironment.IsReadOnly() ? Path.GetTempPath() : MainWindowViewModel.ReSIFolder(), "ReSI-Phonebook");
			PhoneBook.Open(phoneBookPath);
		}

		#endregion Constructors
	}
}
