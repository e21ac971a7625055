/*
 * Keeps an in-memory list of the entries of an OpenSSH-style known_hosts file, placed in the .ssh
 * folder under the user profile or, when running from USB, under the application folder. Unless
 * the environment is read-only, the constructor creates the folder and an empty file and then
 * watches the file. Every reported change re-reads the whole file into KnownHostsEntries under a
 * shared lock. The constructor does not read the file: entries appear only after
 * ParseKnownHostsFile is called or a change is reported. AddNewKnownHostsEntry appends a line to
 * the file, or in read-only mode adds to memory only.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.SSH
{
	public class SshKnownHostsFile
	{
		private readonly FileSystemWatcher _watcher;

		public ObservableCollection<SshKnownHostsFileEntry> KnownHostsEntries { get; private set; }

		private readonly object _lock = new object();
		private static string _folderpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh\\");
		private static string _knownHostsFilePath = _folderpath + "known_hosts";
		public static string KnownHostsFile { get { return _knownHostsFilePath; } }

		/// <summary>
		/// Creates a known_hosts file in the user's directory
		/// </summary>
		public SshKnownHostsFile()
		{
			// The paths are static, so USB mode redirects them, and KnownHostsFile, for every
			// instance.
			if(AppEnvironment.IsUsb())
			{
				_folderpath = Path.Combine(MainWindowViewModel.ReSIFolder(), ".ssh\\");
				_knownHostsFilePath = Path.Combine(_folderpath, "known_hosts");
			}
			KnownHostsEntries = new ObservableCollection<SshKnownHostsFileEntry>();

			// In read-only mode no folder, file or watcher is created, and _watcher stays null;
			// both methods below check for that.
			if(AppEnvironment.IsReadOnly()) return;

			if(!Directory.Exists(_folderpath))
				Directory.CreateDirectory(_folderpath);
			if(!File.Exists(_knownHostsFilePath))
				using(File.Create(_knownHostsFilePath))
					Logging.Info("Created: " + _knownHostsFilePath);

			_watcher = new FileSystemWatcher { Path = _folderpath, Filter = "known_hosts" };
			_watcher.Changed += watcher_Changed;
			_watcher.EnableRaisingEvents = true;
		}

		private void watcher_Changed(object sender, FileSystemEventArgs e)
		{
			ParseKnownHostsFile();
		}

		public void ParseKnownHostsFile()
		{
			lock(_lock)
			{
				try
				{
					if(AppEnvironment.IsReadOnly() && !File.Exists(_knownHostsFilePath))
						return;
					Logging.Debug("Reading KnownHosts-File: " + _knownHostsFilePath);
					// Change events are paused during the read and re-enabled in finally, even
					// when reading fails.
					if(_watcher != null)
						_watcher.EnableRaisingEvents = false;
					var file = new System.Collections.Generic.List<string>();
					// FileShare.ReadWrite lets the file be read while another handle has it open
					// for writing.
					using(var stream = new FileStream(_knownHostsFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					using(var sr = new StreamReader(stream))
						while(!sr.EndOfStream)
							file.Add(sr.ReadLine());
					// The file is read anew after each change, so the entries read before are
					// replaced by it.
					KnownHostsEntries.Clear();
					foreach(var line in file.Select(l => l.Trim()))
					{
						if(line == string.Empty || line.StartsWith("#"))
						{
							Logging.Debug("Skipping empty or comment Line");
							continue;
						}
						var elements = line.Split(' ');
						if(elements.Count() != 3)
						{
							Logging.Debug("Not 3 Elements in Line: '" + line + "' " + elements.Count());
							continue;
						}
						var entry = new SshKnownHostsFileEntry
						          	{
						          		Hostnames = elements[0].Split(','),
						          		KeyType = elements[1],
						          		Key = elements[2]
						          	};
						KnownHostsEntries.Add(entry);
						Logging.Debug(string.Format("Read new Entry: {0} {1} {2}", string.Join(", ", entry.Hostnames), entry.KeyType, entry.Key));
					}
				}
				catch(Exception ex)
				{
					Logging.Error(ex);
				}
				finally
				{
					if(_watcher != null)
						_watcher.EnableRaisingEvents = true;
				}
			}
		}

		public void AddNewKnownHostsEntry(SshKnownHostsFileEntry entry)
		{
			try
			{
				lock(_lock)
				{
					if(AppEnvironment.IsReadOnly())
					{
						KnownHostsEntries.Add(entry);
						return;
					}
					// The new line is not added to KnownHostsEntries here; the watcher's change
					// event re-reads the file to pick it up.
					using(var stream = new FileStream(_knownHostsFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
					using(var sw = new StreamWriter(stream))
					{
						sw.WriteLine("{0} {1} {2}", string.Join(",", entry.Hostnames), entry.KeyType, entry.Key);
						sw.Flush();
					}
				}
			}
			catch(Exception ex)
			{
				Logging.Error(ex);
			}
		}
	}

	public class SshKnownHostsFileEntry
	{
		public string[] Hostnames { get; set; }
		public string KeyType { get; set; }
		public string Key { get; set; }
	}
}
