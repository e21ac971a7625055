/*
 * Holds a passphrase encrypted with the main window's config password and offers its decrypted
 * form as ClearPassphrase. Only the encrypted Passphrase is serialized, since ClearPassphrase is
 * ignored by the XML serializer. Reading ClearPassphrase decrypts on every access and logs and
 * returns an empty string on failure. Writing it encrypts and stores the result through
 * Passphrase.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using ReSI.ViewModels;
using ReSI.Models;
using ReSI.Views;
using ReSI.Annotations;

namespace ReSI.L2TP
{
	using Crypto = ReSI.Crypto.ConfigCrypto;
	using Properties = ReSI_Resources.Properties;

	/// <summary>
	/// The Passphrase for the L2TP authentication.
	/// </summary>
	public class L2tpPassphrase : NotifyModel
	{
		#region Fields
		private string _passphrase;
		#endregion

		#region Properties
		/// <summary>
		/// The encrypted Passphrase
		/// </summary>
		public string Passphrase
		{
			get
			{
				return _passphrase;
			}
			set
			{
				Set(ref _passphrase, value, true);
			}
		}
		#endregion

		public override string ToString()
		{
			return ClearPassphrase;
		}

		/// <summary>
		/// Clear (decrypted) Passphrase.
		/// </summary>
		[SuppressMessage("Microsoft.Design",
			"CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
		[XmlIgnore]
		public string ClearPassphrase
		{
			get
			{
				string clear;

				try
				{
					clear = Crypto.Decrypt(_passphrase, MainWindow.ConfigPassword, true);

				}
				catch (Exception ex)
				{
					Logging.Error(Properties.Resources.ErrorWhileDecryptingSshKey, ex, true);
					clear = "";
				}
				return clear;
			}
			set
			{
				// The comparison uses the decrypted current value, so assigning the same text
				// neither re-encrypts nor raises a change; after an encryption failure the stored
				// value is kept and no ClearPassphrase change is raised.
				if (value == ClearPassphrase)
				{
					return;
				}
				try
				{
					Passphrase = Crypto.Encrypt(value, MainWindow.ConfigPassword);
				}
				catch (Exception ex)
				{
					Logging.Error(Properties.Resources.ErrorWhileEncryptingSshKey, ex, true);
					return;
				}
				RaisePropertyChanged("ClearPassphrase");
			}
		}
	}
}
