using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CsvHelper;
using ReSI.Models;

namespace ReSI.CSV
{
	/// <summary>
	/// Class for serializing/deserializing (reading/writing) CSV-files containing information about connections.
	/// </summary>
	public class HistoryCsv
	{
		/// <summary>
		/// Reads History Entries from "ReSI-History.csv". Creates the file if doesn't found anything.
		/// </summary>
		/// <returns>
		/// History Entries represents in a <see cref="List{HistoryEntry}"/>
		/// </returns>
		public static List<HistoryEntry> ReadHistoryEntries()
		{
			string file = Path.Combine(ViewModels.MainWindowViewModel.ReSIFolder(), "ReSI-History.csv");
			try
			{
				if (!File.Exists(file))
				{
					// In read-only mode a missing file is not created and an empty list is
					// returned.
					if (AppEnvironment.IsReadOnly())
					{
						return new List<HistoryEntry>();
					}
					CreateCsvFile(file);
				}
				using (var csv = new StreamReader(file))
				{
					using (var reader = new CsvReader(csv))
					{
						// ToList forces every record to be read before the reader and stream are
						// disposed.
						return reader.GetRecords<HistoryEntry>().ToList();
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Error(ex);
			}
			// Any read or parse error is logged and gives an empty list, so callers cannot tell an
			// empty history from a failed read.
			return new List<HistoryEntry>();
		}

		/// <summary>
		/// Write History Entries to "ReSI-History.csv".
		/// </summary>
		/// <param name="historyEntries">
		/// History Entries represents in a <see cref="List{HistoryEntry}"/>
		/// </param>
		public static void WriteHistoryEntries(List<HistoryEntry> historyEntries)
		{
			try
			{
				if (AppEnvironment.IsReadOnly())
				{
					return;
				}
				string file = Path.Combine(ViewModels.MainWindowViewModel.ReSIFolder(), "ReSI-History.csv");
				WriteHistoryEntries(historyEntries, file);
			}
			catch (Exception ex)
			{
				Logging.Error(ex);
			}
		}

		/// <summary>
		/// Write History Entries to a file named "filename".
		/// </summary>
		/// <param name="historyEntries">
		/// History Entries represents in a <see cref="List{HistoryEntry}"/>
		/// </param>
		/// <param name="filename">The target filename.</param>
		public static void WriteHistoryEntries(List<HistoryEntry> historyEntries,
			string filename)
		{
			try
			{
				if (AppEnvironment.IsReadOnly())
				{
					return;
				}
				Logging.Debug("Writing CSV-Entries: " + historyEntries.Count);
				// An empty list recreates the file with only a header, which clears all earlier
				// history.
				if (!File.Exists(filename) || historyEntries.Count == 0)
				{
					CreateCsvFile(filename);
				}
				if (!historyEntries.Any())
				{
					return;
				}

				// StreamWriter overwrites the file, so the list must hold the complete history,
				// not only new entries.
				using (var csv = new StreamWriter(filename))
				{
					using (var writer = new CsvWriter(csv))
					{
						writer.WriteRecords(historyEntries);
						csv.Flush();
						csv.Close();
					}
				}
			}
			catch(Exception ex)
			{
				Logging.Error(ex);
			}
		}

		/// <summary>
		/// Creates a CSV-file with a header and no entries.
		/// </summary>
		/// <param name="filename">The target filename.</param>
		private static void CreateCsvFile(string filename)
		{
            if (AppEnvironment.IsReadOnly())
            {
                return;
            }
			// Deleting first guarantees the file holds only the header row.
			if (File.Exists(filename))
			{
				File.Delete(filename);
			}

			using (var csv = new StreamWriter(filename, false))
			{
				using (var writer = new CsvWriter(csv))
				{
					Logging.Debug("Writing CSV Header to: " + filename);
					writer.WriteHeader(typeof(HistoryEntry));
					// The header stays in the writer's record buffer until the row is ended.
					writer.NextRecord();
					csv.Flush();
					csv.Close();
				}
				
			}
		}
	}
}
