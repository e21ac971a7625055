/*
 * Builds the settings window's page list. The constructor creates eight AppSetting pages, each
 * pairing a view and its data context with a name and an icon looked up in application resources.
 * It adds them in a fixed order and then preselects one from a tag. Selecting a page also sets
 * Title to the Settings label followed by the page name.
 */
#region using directives

using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;
using ReSI.Models;
using ReSI.UserControls.Settings;

#endregion

namespace ReSI.ViewModels
{
	class SettingsViewModel : NotifyModel
	{
		#region Fields

		AppSetting _selectedSetting;
		string _title;

		#endregion Fields

		#region Properties

		/// <summary>
		/// Gets or sets MainWindowViewModel.
		/// </summary>
		public MainWindowViewModel MainWindowViewModel { get; set; }

		/// <summary>
		/// Gets or sets ReSISettings.
		/// </summary>
		public ObservableCollection<AppSetting> ReSISettings { get; set; }

		/// <summary>
		/// Gets or sets SelectedSetting.
		/// </summary>
		public AppSetting SelectedSetting
		{
			get { return _selectedSetting; }
			set
			{
				Set(ref _selectedSetting, value);
				
				// With no page selected the title is just the Settings label; the SSH page, for
				// example, gives the Settings label followed by ": SSH".
				Title = _selectedSetting != null ? String.Format("{0}: {1}", ReSI_Resources.Properties.Resources.Settings, _selectedSetting.Name) : ReSI_Resources.Properties.Resources.Settings;
			}
		}


		/// <summary>
		/// Gets or sets Title.
		/// </summary>
		public string Title
		{
			get { return _title; }
			set { Set(ref _title, value); }
		}

		#endregion Properties

		#region Constructors

		public SettingsViewModel(MainWindowViewModel mainWindowViewModel, string tag)
		{
			ReSISettings = new ObservableCollection<AppSetting>();
			
			MainWindowViewModel = mainWindowViewModel;

			// Some pages bind straight to MainWindowViewModel, while the plugins, smart card,
			// phone book and about pages get view models of their own. The phone book one opens
			// its file as soon as it is built here. FindResource throws when a key is missing, and
			// the as cast leaves Image null when the resource is not a BitmapImage.
			var appsetting = new AppSetting
			{
				Content = new AppSettingsView { DataContext = MainWindowViewModel },
				Name = ReSI_Resources.Properties.Resources.AppSettings,
				Image = Application.Current.FindResource("SettingsIcon") as BitmapImage
			};

			var sshsetting = new AppSetting
			{
				Content = new SshSettingsView { DataContext = MainWindowViewModel },
				Name = "SSH",
				Image = Application.Current.FindResource("SshIcon") as BitmapImage
			};

			var pluginsetting = new AppSetting
			{
				Content = new PluginList { DataContext = new PluginsViewModel(MainWindowViewModel.Plugins) },
				Name = ReSI_Resources.Properties.Resources.Plugins,
				Image = Application.Current.FindResource("PluginIcon") as BitmapImage
			};

			var smartcardsetting = new AppSetting
			{
				Content = new SmartCardSettingsView { DataContext = new SmartCardSettingsViewModel(MainWindowViewModel) },
				Name = ReSI_Resources.Properties.Resources.SmartCard,
				Image = Application.Current.FindResource("SmartCardIcon") as BitmapImage
			};

			var commandssetting = new AppSetting
			{
				Content = new CommandList { DataContext = MainWindowViewModel },
				Name = ReSI_Resources.Properties.Resources.Commands,
				Image = Application.Current.FindResource("CommandIcon") as BitmapImage
			};

			var phonebooksetting = new AppSetting
			{
				Content = new L2tpPhonebookView { DataContext = new L2tpPhonebookViewModel() },
				Name = ReSI_Resources.Properties.Resources.L2tpPhoneBook,
				Image = Application.Current.FindResource("AddressBookIcon") as BitmapImage
			};

			var userssetting = new AppSetting
			{
				Content = new RolesList { DataContext = MainWindowViewModel },
				Name = ReSI_Resources.Properties.Resources.Roles,
				Image = Application.Current.FindResource("UsersIcon") as BitmapImage
			};

			var aboutsetting = new AppSetting
			{
				Content = new AboutApp { DataContext = new AboutViewModel{ Version = MainWindowViewModel.Version, Build = MainWindowViewModel.Build} },
				Name = ReSI_Resources.Properties.Resources.About,
				Image = Application.Current.FindResource("AboutIcon") as BitmapImage
			};

			// The app settings page has no tag case of its own, so it is never preselected here.
			ReSISettings.Add(appsetting);
			ReSISettings.Add(sshsetting);
			ReSISettings.Add(pluginsetting);
			ReSISettings.Add(smartcardsetting);
			ReSISettings.Add(commandssetting);
			ReSISettings.Add(phonebooksetting);
			ReSISettings.Add(userssetting);
			ReSISettings.Add(aboutsetting);


			// A null tag leaves SelectedSetting unset, so Title stays null, unlike the default
			// case below.
			if (tag == null)
				return;

			Logging.Debug("Settings Tag: {0}", tag.ToLower());
			// ToLower makes matching ignore case, so SSH and Ssh both select the SSH page. An
			// unknown tag selects nothing but still sets Title to the plain Settings label through
			// the setter.
			switch (tag.ToLower())
			{
				case "ssh":
					SelectedSetting = sshsetting;
					break;
				case "plugins":
					SelectedSetting = pluginsetting;
					break;
				case "commands":
					SelectedSetting = commandssetting;
					break;
				case "smartcard":
					SelectedSetting = smartcardsetting;
					break;
				case "l2tp":
					SelectedSetting = phonebooksetting;
					break;
				case "roles":
					SelectedSetting = userssetting;
					break;
				case "about":
					SelectedSetting = aboutsetting;
					break;
				default:
					SelectedSetting = null;
					break;
			}
		}

		#endregion Constructors
	}
}
