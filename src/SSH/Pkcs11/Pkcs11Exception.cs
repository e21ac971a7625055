using System;

namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// Thrown when a PKCS#11 function returns anything but CKR_OK; carries the return value.
    /// </summary>
    public class Pkcs11Exception : Exception
    {
        public Ckr RV { get; private set; }

        public Pkcs11Exception(string function, Ckr rv)
            : base(string.Format("{0} returned CKR_{1} (0x{2:X8})", function, rv, (uint) rv))
        {
            RV = rv;
        }

        /// <summary>
        /// Throws for every value but CKR_OK.
        /// </summary>
        internal static void Check(Ckr rv, string function)
        {
            if (rv != Ckr.OK)
                throw new Pkcs11Exception(function, rv);
        }
    }
}
