/*
 * Runs an interactive xterm shell over an SshConnection and mirrors its output into the Lines
 * string. A shell stream is opened on a background task whenever the connection is, or becomes,
 * connected. Each DataReceived event starts an asynchronous read; its bytes are decoded with the
 * connection's encoding, stripped of colour codes and appended on the UI thread. SendCommand
 * writes a line to the same stream, a disconnect closes it and appends a notice, and Close unhooks
 * the connection event and disposes the stream.
 */
#region using directives

using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ReSI.Models;
using ReSI.SSH;
using Renci.SshNet;
using Renci.SshNet.Common;

#endregion

namespace ReSI.ViewModels
{
	class SshTerminalViewModel : NotifyModel
	{
		#region Fields

		string _lines;
		string _title;

		#endregion Fields

		#region Properties

		public SshConnection Connection { get; set; }

		/// <summary>
		/// Gets or sets Title.
		/// </summary>
		public string Title
		{
			get { return _title; }
			set { Set(ref _title, value); }
		}

		/// <summary>
		/// Gets or sets Lines.
		/// </summary>
		public string Lines
		{
			get { return _lines; }
			set { Set(ref _lines, value, false); }
		}

		#endregion Properties

		#region Constructors
		/// <summary>
		/// Replaced on every reconnect and set to null after a write hits a disposed stream. It is
		/// read and written from background tasks and from the UI thread.
		/// </summary>
		ShellStream _shell;

		public SshTerminalViewModel(SshConnection connection)
		{
			Lines = "";
			Connection = connection;
			Title = String.Format("SSH: {0}@{1} ({2})", connection.Username, connection.Address, connection.Port);

			if (connection.IsConnected)
			{
				Task.Factory.StartNew(() =>
				{
					Logging.Debug("Waiting for shell");
					try
					{
						// Opens a terminal of 80 columns by 24 rows, 800 by 600 pixels, with a
						// 1024-byte buffer.
						_shell = Connection.SshClient.CreateShellStream("xterm", 80, 24, 800, 600, 1024);
						_shell.DataReceived += StartAsyncRead;
						Logging.Debug("Done");
					}
					catch (Exception ex)
					{
						Logging.Error(ex);
					}
				});
			}
			// Subscribed even when not yet connected, so a later connect opens the shell; Close
			// removes the handler.
			Connection.PropertyChanged += Connection_PropertyChanged;
		}

		void Connection_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			try
			{
				if (e.PropertyName != "IsConnected")
					return;

				SshConnection connection = sender as SshConnection;
				if (connection == null) return;
				// The value is read back by reflection from the property named in the event, which
				// by this point can only be IsConnected.
				bool isconnected = (bool)(typeof(SshConnection).GetProperty(e.PropertyName).GetValue(connection, null));
				if (isconnected)
				{
					Task.Factory.StartNew(() =>
					{
						Logging.Debug("Waiting for Shell");
						                        try
						                        {
							                        _shell = Connection.SshClient.CreateShellStream("xterm", 80, 24, 800, 600, 1024);
							                        _shell.DataReceived += StartAsyncRead;
							                        Logging.Debug("Done");
												}
						                        catch (Exception ex)
						                        {
													Logging.Error(ex);
						                        }
						                      });
			}
				else
				{
					// The stream is only closed on disconnect; a reconnect creates a new one
					// rather than reusing it.
					if (_shell != null)
						_shell.Close();
					if (System.Windows.Application.Current != null)
						System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { Lines += "\nDisconnected\n"; }));
				}
			}
			catch (Exception ex)
			{
				Logging.Debug(ex);
			}
		}
		#endregion Constructors

		#region Methods

		public void SendCommand(string command)
		{
			try
			{
				if (!Connection.IsConnected)
				{
					System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { Lines += "\nError: Not Connected\n"; }));
					return;
				}
				Logging.Debug("Sending Command: " + command);
				// A command sent before the background task has created the shell is dropped
				// without notice. The appended newline submits it to the remote shell.
				if (_shell != null && _shell.CanWrite)
				{
					_shell.Write(command + "\n");
				}
			}
			catch (ObjectDisposedException ex)
			{
				Logging.Debug(ex);
				System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { Lines += "\nError: Not Connected\n"; }));
				// Clearing the field makes later sends skip the write until a reconnect creates a
				// new stream.
				_shell = null;
			}
			catch (Exception ex)
			{
				Logging.Error(ex);
			}
		}

		/// <summary>
		/// Each DataReceived starts one read of up to 2048 bytes into a buffer of its own.
		/// </summary>
		void StartAsyncRead(object sender, EventArgs e)
		{
			try
			{
				byte[] data = new byte[2048];
				// The buffer and the stream it reads from travel as the async state, so completion
				// ends the read on that stream even if _shell has since been replaced.
				_shell.BeginRead(data, 0, data.Length, OnReadCompletion, new MyAsyncInfo(data, _shell));
			}
			catch (Exception ex)
			{
				Logging.Error(ex);
			}
		}

		void OnReadCompletion(IAsyncResult ar)
		{
			try
			{
				MyAsyncInfo info = (MyAsyncInfo)ar.AsyncState;
				// EndRead gives the byte count actually read, for example 37 of the 2048, and only
				// those bytes are decoded.
				int intReceived = info.Stream.EndRead(ar);
				string line = Connection.SshClient.ConnectionInfo.Encoding.GetString(info.ByteArray, 0, intReceived);
				// The pattern removes colour sequences such as ESC[0m and ESC[1;32m; ESC[m and
				// other escape sequences pass through into Lines.
				System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { Lines += Regex.Replace(line, "\\e\\[\\d*;?\\d+m", ""); }));
			}
			catch (Exception ex)
			{
				Logging.Error(ex);
			}
		}

		internal void Close()
		{
			Connection.PropertyChanged -= Connection_PropertyChanged;
			if (_shell != null)
				_shell.Dispose();
		}

		#endregion Methods
	}

	/// <summary>
	/// Carries the read buffer and its stream from BeginRead to OnReadCompletion.
	/// </summary>
	public class MyAsyncInfo
	{
		#region Constructors

		public MyAsyncInfo(byte[] array, ShellStream stream)
		{
			ByteArray = array;
			Stream = stream;
		}

		#endregion Constructors

		#region Properties

		public byte[] ByteArray { get; set; }
		public ShellStream Stream { get; set; }

		#endregion Properties
	}
}
