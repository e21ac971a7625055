using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// An object on the token, known by its handle within the session that found it.
    /// </summary>
    public class Pkcs11Object
    {
        public uint Handle { get; private set; }

        internal Pkcs11Object(uint handle)
        {
            Handle = handle;
        }
    }

    /// <summary>
    /// An attribute type with its value as the token stores it: a CK_ULONG as 4 bytes in the
    /// machine's order, a CK_BBOOL as one byte 0 or 1, anything else as its raw bytes (big-endian
    /// integers for modulus and exponent, DER for a certificate's value, UTF-8 for a label).
    /// </summary>
    public class Pkcs11ObjectAttribute
    {
        private readonly Cka _type;
        private readonly byte[] _value;

        public Pkcs11ObjectAttribute(Cka type, Cko value) : this(type, BitConverter.GetBytes((uint) value))
        {
        }

        public Pkcs11ObjectAttribute(Cka type, bool value) : this(type, new[] { value ? (byte) 1 : (byte) 0 })
        {
        }

        public Pkcs11ObjectAttribute(Cka type, byte[] value)
        {
            _type = type;
            _value = value;
        }

        /// <summary>
        /// Copies a value the token has written into unmanaged memory.
        /// </summary>
        internal Pkcs11ObjectAttribute(CkAttribute attribute)
        {
            _type = (Cka) attribute.Type;
            _value = new byte[attribute.ValueLen];
            Marshal.Copy(attribute.Value, _value, 0, _value.Length);
        }

        public byte[] GetValueAsByteArray()
        {
            return _value;
        }

        public string GetValueAsString()
        {
            return Encoding.UTF8.GetString(_value);
        }

        /// <summary>
        /// The native form, its value copied to unmanaged memory that FreeValues releases.
        /// </summary>
        internal CkAttribute ToCkAttribute()
        {
            var attribute = new CkAttribute { Type = (uint) _type, Value = Marshal.AllocHGlobal(_value.Length), ValueLen = (uint) _value.Length };
            Marshal.Copy(_value, 0, attribute.Value, _value.Length);
            return attribute;
        }

        internal static void FreeValues(CkAttribute[] attributes)
        {
            foreach (CkAttribute attribute in attributes)
                Marshal.FreeHGlobal(attribute.Value);
        }
    }

    /// <summary>
    /// A mechanism without parameter, such as CKM_RSA_PKCS.
    /// </summary>
    public class Pkcs11Mechanism : IDisposable
    {
        internal readonly CkMechanism CkMechanism;

        public Pkcs11Mechanism(Ckm type)
        {
            CkMechanism = new CkMechanism { Mechanism = (uint) type, Parameter = IntPtr.Zero, ParameterLen = 0 };
        }

        /// <summary>
        /// Nothing to release: the mechanisms used here take no parameter memory.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
