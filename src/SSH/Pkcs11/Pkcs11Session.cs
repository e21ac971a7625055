using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// A session on a token: log in, find objects, read their attributes and sign.
    /// </summary>
    public class Pkcs11Session : IDisposable
    {
        // How many object handles one C_FindObjects call may return.
        private const int FindBatchSize = 16;

        private readonly NativeMethods _native;
        private readonly uint _handle;
        private bool _disposed;

        internal Pkcs11Session(NativeMethods native, uint handle)
        {
            _native = native;
            _handle = handle;
        }

        /// <summary>
        /// Logs in; a null PIN lets the reader ask for it on its own PIN pad, and the call then
        /// blocks until it is entered. A session already logged in stays so.
        /// </summary>
        public void Login(Cku userType, string pin)
        {
            byte[] pinBytes = pin == null ? null : Encoding.UTF8.GetBytes(pin);
            Ckr rv = _native.Login(_handle, (uint) userType, pinBytes, pinBytes == null ? 0 : (uint) pinBytes.Length);
            if (rv != Ckr.USER_ALREADY_LOGGED_IN)
                Pkcs11Exception.Check(rv, "C_Login");
        }

        /// <summary>
        /// Logs out; a session of a token that needed no login is not logged in, which is the
        /// state asked for.
        /// </summary>
        public void Logout()
        {
            Ckr rv = _native.Logout(_handle);
            if (rv != Ckr.USER_NOT_LOGGED_IN)
                Pkcs11Exception.Check(rv, "C_Logout");
        }

        /// <summary>
        /// All objects matching every attribute of the template; an empty list when none do.
        /// </summary>
        public List<Pkcs11Object> FindAllObjects(List<Pkcs11ObjectAttribute> template)
        {
            CkAttribute[] ckTemplate = template.Select(a => a.ToCkAttribute()).ToArray();
            try
            {
                Pkcs11Exception.Check(_native.FindObjectsInit(_handle, ckTemplate, (uint) ckTemplate.Length), "C_FindObjectsInit");
            }
            finally
            {
                Pkcs11ObjectAttribute.FreeValues(ckTemplate);
            }

            var objects = new List<Pkcs11Object>();
            try
            {
                var handles = new uint[FindBatchSize];
                uint count;
                do
                {
                    count = 0;
                    Pkcs11Exception.Check(_native.FindObjects(_handle, handles, (uint) handles.Length, ref count), "C_FindObjects");
                    objects.AddRange(handles.Take((int) count).Select(h => new Pkcs11Object(h)));
                }
                while (count > 0);
            }
            finally
            {
                _native.FindObjectsFinal(_handle);
            }
            return objects;
        }

        /// <summary>
        /// The values of the given attributes of an object, in the order asked for.
        /// </summary>
        public List<Pkcs11ObjectAttribute> GetAttributeValue(Pkcs11Object obj, List<Cka> types)
        {
            return GetAttributeValue(types, template => _native.GetAttributeValue(_handle, obj.Handle, template, (uint) template.Length));
        }

        /// <summary>
        /// The two passes of C_GetAttributeValue, given as getAttributeValue: the first learns
        /// each value's length, the second fills buffers of that length. An attribute that cannot
        /// be had fails the first pass, which throws with its return value.
        /// </summary>
        internal static List<Pkcs11ObjectAttribute> GetAttributeValue(List<Cka> types, Func<CkAttribute[], Ckr> getAttributeValue)
        {
            CkAttribute[] template = types.Select(t => new CkAttribute { Type = (uint) t }).ToArray();
            Pkcs11Exception.Check(getAttributeValue(template), "C_GetAttributeValue");
            try
            {
                for (int i = 0; i < template.Length; i++)
                    template[i].Value = Marshal.AllocHGlobal((int) template[i].ValueLen);
                Pkcs11Exception.Check(getAttributeValue(template), "C_GetAttributeValue");
                return template.Select(a => new Pkcs11ObjectAttribute(a)).ToList();
            }
            finally
            {
                Pkcs11ObjectAttribute.FreeValues(template);
            }
        }

        /// <summary>
        /// Signs data with the key on the token; the signature is sized by a first C_Sign call.
        /// </summary>
        public byte[] Sign(Pkcs11Mechanism mechanism, Pkcs11Object key, byte[] data)
        {
            CkMechanism ckMechanism = mechanism.CkMechanism;
            Pkcs11Exception.Check(_native.SignInit(_handle, ref ckMechanism, key.Handle), "C_SignInit");

            uint length = 0;
            Pkcs11Exception.Check(_native.Sign(_handle, data, (uint) data.Length, null, ref length), "C_Sign");
            var signature = new byte[length];
            Pkcs11Exception.Check(_native.Sign(_handle, data, (uint) data.Length, signature, ref length), "C_Sign");
            Array.Resize(ref signature, (int) length);
            return signature;
        }

        /// <summary>
        /// Closes the session. A failing C_CloseSession (a card already pulled) is not thrown,
        /// as Dispose runs in cleanup paths.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _native.CloseSession(_handle);
        }
    }
}
