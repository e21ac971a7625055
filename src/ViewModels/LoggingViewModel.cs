/*
 * Shows log entries in a bounded observable list. The constructor restores the minimum level from
 * settings, falls back to Info when the stored text does not parse, and subscribes to
 * Logging.EntryAdded. Each event becomes an entry and is handed to the UI dispatcher, which
 * appends it and drops the oldest entry once the count passes GuiMaxLogEntries.
 */
#region using directives

using System;
using System.Collections.ObjectModel;
using System.Linq;
using ReSI.Models;

#endregion

namespace ReSI.ViewModels
{
	public class LoggingViewModel : ToolViewModel
	{
		#region Fields


		LoggingSeverity _minLogLevel;

		#endregion Fields

		#region Properties

		/// <summary>
		/// Gets or sets LoggingEntries.
		/// </summary>
		public ObservableCollection<LoggingEntry> LoggingEntries { get; set; }

		/// <summary>
		/// Gets or sets MinLogLevel.
		/// </summary>
		public LoggingSeverity MinLogLevel
		{
			get { return _minLogLevel; }
			set
			{
				Set(ref _minLogLevel, value);
				// Every assignment, including the one in the constructor, writes the level back to
				// settings and saves them.
				Properties.Settings.Default.MinLogLevel = _minLogLevel.ToString();
				Properties.Settings.Default.Save();
			}
		}

		#endregion Properties

		#region Constructors

		public LoggingViewModel()
		{
			LoggingEntries = new ObservableCollection<LoggingEntry>();
			Title = "Logging";
			LoggingSeverity severity;
			if (Enum.TryParse(Properties.Settings.Default.MinLogLevel, true, out severity))
			{
				MinLogLevel = severity;
			}
			else
			{
				Logging.Debug("Failed to parse MinLogLevel");
				MinLogLevel = LoggingSeverity.Info;
			}
			Logging.EntryAdded += Logging_EntryAdded;
		}

		#endregion Constructors

		#region Methods Callbacks

		private void Logging_EntryAdded(object sender, Logging.LoggingEventArgs e)
		{
			var entry = new LoggingEntry { Severity = e.Severity, Message = e.Message, DateTime = e.DateTime };

			// With no current application there is no dispatcher to add on, so the entry is
			// dropped.
			if (System.Windows.Application.Current == null)
				return;

			System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					LoggingEntries.Add(entry);
					// Only one entry is removed per add, so the list stays at most
					// GuiMaxLogEntries long; with a limit of 500, the 501st add removes the first
					// entry.
					if (LoggingEntries.Count > Properties.Settings.Default.GuiMaxLogEntries)
						LoggingEntries.Remove(LoggingEntries.First());
				}
				catch (Exception ex)
				{
					Logging.Error(ex, false);
				}
			}), System.Windows.Threading.DispatcherPriority.Normal);
		}

		#endregion Methods
	}
}
