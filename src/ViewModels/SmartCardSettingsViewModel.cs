/*
 * Lists the RSA keys usable from a smart card by querying a PKCS#11 library on a background task
 * and adding SmartCardKey entries to Keys through the WPF dispatcher. Refresh opens the library
 * named by MainWindowViewModel.Pkcs11ApiDll, picks the first slot whose token is initialized and
 * logs in when the token demands it. It then collects bare public keys, followed by certificates
 * that have a matching private key. PIN entry and waiting on a protected authentication path are
 * left to subscribers of three events, which are raised on the background thread. Faults inside
 * the task are logged by a continuation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.SSH;
using ReSI.SSH.Pkcs11;

namespace ReSI.ViewModels
{
    public class SmartCardSettingsViewModel : NotifyModel
    {
        public delegate void WaitForSmartCardHandler(object sender, SshWaitForSmartcardEventArgs e);

        #region Events
        public event SshConnection.CredentialsEventHandler SmartCardPinNeeded;

        public event WaitForSmartCardHandler WaitForSmartCard;

        public event WaitForSmartCardHandler WaitForSmartCardDone;
        #endregion

        #region Private Fields
        private MainWindowViewModel _mainWindowViewModel;
        private string _keyname;
        private string _slotInfo;
        private Task _refreshTask;
        #endregion

        #region Properties
        public MainWindowViewModel MainWindowViewModel
        {
            get { return _mainWindowViewModel; }
            set { Set(ref _mainWindowViewModel, value, true, "MainWindowViewModel"); }
        }

        public ObservableCollection<SmartCardKey> Keys { get; set; }

        public string KeyName
        {
            get { return _keyname; }
            set { Set(ref _keyname, value, true, "KeyName"); }
        }

        public string SlotInfo
        {
            get { return _slotInfo; }
            set { Set(ref _slotInfo, value, true, "SlotInfo"); }
        }
        #endregion

        public SmartCardSettingsViewModel(MainWindowViewModel mainWindowViewModel)
        {
            MainWindowViewModel = mainWindowViewModel;
            Keys = new ObservableCollection<SmartCardKey>();
        }

        /// <summary>
        /// Reads the public keys and certificates from the first initialized smart card.
        /// </summary>
        public void Refresh()
        {
            // Only one refresh runs at a time; a call made while the previous task is unfinished
            // returns without queuing another.
            if (_refreshTask != null && !_refreshTask.IsCompleted)
                return;

            _refreshTask = Task.Factory.StartNew(() =>
            {
                // Keys is cleared before the card is read, so after any early exit (no card,
                // cancelled PIN or a fault) it is left empty.
                Application.Current.Dispatcher.Invoke(new Action(() => Keys.Clear()));

                // The using blocks dispose the wrapper and the session even when a later step
                // throws or returns early.
                using (var pkcs11 = new ReSI.SSH.Pkcs11.Pkcs11(MainWindowViewModel.Pkcs11ApiDll, true))
                {
                    // Only slots whose token reports the initialized flag qualify, and only the
                    // first of them is read, so a second card is ignored.
                    Pkcs11Slot slot = pkcs11.GetSlots(true).FirstOrDefault(s => s.GetTokenInfo().TokenFlags.TokenInitialized);
                    if (slot == null)
                    {
                        Logging.Error(ReSI_Resources.Properties.Resources.NoSmartCard);
                        return;
                    }

                    Pkcs11SlotInfo slotInfo = slot.GetSlotInfo();
                    Pkcs11TokenInfo tokenInfo = slot.GetTokenInfo();
                    KeyName = tokenInfo.Label;
                    SlotInfo = slotInfo.Description;

                    using (Pkcs11Session session = slot.CreateSession(true))
                    {
                        if (tokenInfo.TokenFlags.LoginRequired)
                        {
                            // With a protected authentication path the PIN is entered at the
                            // reader, so Login gets null and the wait events bracket the call;
                            // finally makes sure WaitForSmartCardDone is raised even if Login
                            // throws.
                            if (tokenInfo.TokenFlags.ProtectedAuthenticationPath)
                            {
                                RaiseWaitForSmartCard(true);
                                try
                                {
                                    session.Login(Cku.User, null);
                                }
                                finally
                                {
                                    RaiseWaitForSmartCardDone();
                                }
                            }
                            else
                            {
                                // Handlers fill the returned args synchronously; if one sets
                                // Cancel, the refresh ends without logging in and Keys stays
                                // empty.
                                SshCredentialsEventArgs credentials = RaiseSmartCardPinNeeded();
                                if (credentials.Cancel)
                                    return;
                                session.Login(Cku.User, ConfigCrypto.ToInsecureString(credentials.Passphrase));
                            }
                        }

                        // Matches every object whose class is public key; each match is then read
                        // for ID, exponent and modulus, and attributes[0..2] follow that requested
                        // order.
                        var publicKeyTemplate = new List<Pkcs11ObjectAttribute>
                                                    {
                                                        new Pkcs11ObjectAttribute(Cka.Class, Cko.PublicKey)
                                                    };
                        foreach (Pkcs11Object publicKey in session.FindAllObjects(publicKeyTemplate))
                        {
                            List<Pkcs11ObjectAttribute> attributes = session.GetAttributeValue(publicKey,
                                new List<Cka> { Cka.Id, Cka.PublicExponent, Cka.Modulus });
                            string id = ByteArrayToHexString(attributes[0].GetValueAsByteArray());
                            byte[] exponent = attributes[1].GetValueAsByteArray();
                            byte[] modulus = attributes[2].GetValueAsByteArray();
                            // Only modulus and exponent are imported, giving a public-only key
                            // whose KeySize names the entry; a 256-byte modulus yields "2048 Bit
                            // RSA Public Key".
                            var rsaParameters = new RSAParameters { Exponent = exponent, Modulus = modulus };
                            var rsacp = new RSACryptoServiceProvider();
                            rsacp.ImportParameters(rsaParameters);
                            Logging.Debug("Found PubKey with ID {0}", id);
                            string name = string.Format("{0} Bit RSA Public Key", rsacp.KeySize);
                            // Invoke is synchronous, so each key is in Keys before the next object
                            // is read; name and id are loop-body locals, so each lambda keeps its
                            // own values.
                            Application.Current.Dispatcher.Invoke(
                                new Action(() => Keys.Add(new SmartCardKey(name, id, rsacp, false))));
                        }

                        var certificateTemplate = new List<Pkcs11ObjectAttribute>
                                                      {
                                                          new Pkcs11ObjectAttribute(Cka.Class, Cko.Certificate)
                                                      };
                        foreach (Pkcs11Object certificate in session.FindAllObjects(certificateTemplate))
                        {
                            List<Pkcs11ObjectAttribute> attributes = session.GetAttributeValue(certificate,
                                new List<Cka> { Cka.Id, Cka.Value, Cka.Label });
                            byte[] id = attributes[0].GetValueAsByteArray();
                            byte[] value = attributes[1].GetValueAsByteArray();
                            string label = attributes[2].GetValueAsString();
                            var x509 = new X509Certificate2(value);

                            // A certificate is listed only if a private-key object shares its ID,
                            // since on the token the ID attribute is what links a certificate to
                            // its key; the entry then uses the certificate label and the public
                            // key taken from the certificate.
                            var privateKeyTemplate = new List<Pkcs11ObjectAttribute>
                                                         {
                                                             new Pkcs11ObjectAttribute(Cka.Id, id),
                                                             new Pkcs11ObjectAttribute(Cka.Class, Cko.PrivateKey)
                                                         };
                            if (session.FindAllObjects(privateKeyTemplate).FirstOrDefault() == null)
                            {
                                Logging.Debug("No Private Key found to certificate");
                            }
                            else
                            {
                                Logging.Debug("Found Certificate with ID {0}", ByteArrayToHexString(id));
                                Application.Current.Dispatcher.Invoke(
                                    new Action(() => Keys.Add(new SmartCardKey(label, ByteArrayToHexString(id), x509.PublicKey.Key))));
                            }
                        }
                    }
                }
            });
            // t.Exception is an AggregateException; its InnerException is the first failure from
            // the task body, such as an error from Login.
            _refreshTask.ContinueWith(t => Logging.Error(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }

        private SshCredentialsEventArgs RaiseSmartCardPinNeeded()
        {
            Logging.Debug("RaiseSmartCardPinNeeded");
            var args = new SshCredentialsEventArgs(null, null, false, false);
            // The handler list is copied to a local before the null check, so an unsubscribe
            // between the check and the call cannot leave it null; handlers write into args, which
            // is returned afterwards.
            SshConnection.CredentialsEventHandler handler = SmartCardPinNeeded;
            if (handler != null)
                handler(this, args);
            return args;
        }

        private void RaiseWaitForSmartCard(bool auth)
        {
            Logging.Debug("RaiseWaitForSmartCard: Auth => {0}", auth);
            WaitForSmartCardHandler handler = WaitForSmartCard;
            if (handler != null)
                handler(this, new SshWaitForSmartcardEventArgs(auth));
        }

        private void RaiseWaitForSmartCardDone()
        {
            Logging.Debug("RaiseWaitForSmartCardDone");
            WaitForSmartCardHandler handler = WaitForSmartCardDone;
            // The done event always carries false, whatever flag the matching start call used.
            if (handler != null)
                handler(this, new SshWaitForSmartcardEventArgs(false));
        }

        private string ByteArrayToHexString(byte[] bytes)
        {
            // Two lowercase hex digits per byte, then upper-cased: {0x0a, 0xff} gives "0AFF", and
            // an empty array gives an empty string.
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString().ToUpper();
        }
    }
}
