namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// One slot (card reader) of a loaded library.
    /// </summary>
    public class Pkcs11Slot
    {
        private const uint CKF_RW_SESSION = 0x00000002;
        private const uint CKF_SERIAL_SESSION = 0x00000004;

        private readonly Pkcs11 _pkcs11;

        public uint Id { get; private set; }

        internal Pkcs11Slot(Pkcs11 pkcs11, uint id)
        {
            _pkcs11 = pkcs11;
            Id = id;
        }

        public Pkcs11SlotInfo GetSlotInfo()
        {
            return _pkcs11.GetSlotInfo(Id);
        }

        public Pkcs11TokenInfo GetTokenInfo()
        {
            var info = new CkTokenInfo();
            Pkcs11Exception.Check(_pkcs11.Native.GetTokenInfo(Id, ref info), "C_GetTokenInfo");
            return new Pkcs11TokenInfo(Id, info);
        }

        /// <summary>
        /// Opens a session on the slot's token; a read-only session is enough to log in, find
        /// objects and sign.
        /// </summary>
        public Pkcs11Session CreateSession(bool readOnly)
        {
            uint session = 0;
            Pkcs11Exception.Check(_pkcs11.Native.OpenSession(Id, CKF_SERIAL_SESSION | (readOnly ? 0 : CKF_RW_SESSION),
                System.IntPtr.Zero, System.IntPtr.Zero, ref session), "C_OpenSession");
            return new Pkcs11Session(_pkcs11.Native, session);
        }

        public override string ToString()
        {
            return string.Format("Slot {0}", Id);
        }
    }
}
