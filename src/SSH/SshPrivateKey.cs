/*
 * Stores a private key in encrypted form in Key and exposes the plaintext through ClearKey, which
 * decrypts and encrypts with MainWindow.ConfigPassword. AsPrivateKeyFile hands the plaintext to
 * SSH.NET. A failed decryption is logged and yields an empty string.
 */
using System;
using System.IO;
using System.Text;
using ReSI.Models;
using ReSI.Crypto;
using ReSI_Resources.Properties;
using Renci.SshNet;

namespace ReSI.SSH
{
	public class SshPrivateKey : NotifyModel
	{
		#region Properties

		private string _key;

		public string Key
		{
			get { return _key; }
			set { Set(ref _key, value, true); }
		}

		/// <summary>
		/// On Get: decrypts the key with the global SecureString password
		/// On Set: encrypts the key with the global SecureString password
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public string ClearKey
		{
			get
			{
				try
				{
					return ReSI.Crypto.ConfigCrypto.Decrypt(_key, Views.MainWindow.ConfigPassword, true);
				}
				catch(Exception e)
				{
					Logging.Error(Resources.ErrorWhileDecryptingSshKey, e);
					return "";
				}
			}
			set
			{
				// Comparing with the decrypted current value skips re-encrypting an unchanged key.
				// If encryption fails, Key keeps its old value and no change is raised.
				if(value == ClearKey) return;
				try
				{
					Key = ReSI.Crypto.ConfigCrypto.Encrypt(value, Views.MainWindow.ConfigPassword);
				}
				catch(Exception e)
				{
					Logging.Error(Resources.ErrorWhileEncryptingSshKey, e);
					return;
				}
				RaisePropertyChanged("ClearKey", false);
			}
		}
		#endregion
		public PrivateKeyFile AsPrivateKeyFile()
		{
			return new PrivateKeyFile(new MemoryStream(Encoding.Default.GetBytes(ClearKey)));
		}

		public override string ToString()
		{
			return ClearKey;
		}
	}
}
