using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ReSI.SSH.Pkcs11
{
    /// <summary>
    /// A PKCS#11 library loaded by path and initialized. Several instances over the same library
    /// may live at once (settings page, card watcher, a new connection), while C_Initialize and
    /// C_Finalize act on the whole process, so only the last instance disposed finalizes it.
    /// </summary>
    public class Pkcs11 : IDisposable
    {
        private const uint CKF_OS_LOCKING_OK = 0x00000002;
        private const uint CKF_DONT_BLOCK = 0x00000001;

        // Live instances per module handle; LoadLibrary hands out the same handle for one module.
        private static readonly Dictionary<IntPtr, int> Instances = new Dictionary<IntPtr, int>();

        private IntPtr _libHandle;
        internal readonly NativeMethods Native;

        /// <summary>
        /// Loads and initializes the library; throws if the file does not load, lacks a C_
        /// function or fails to initialize. A library already initialized in this process is
        /// used as it is.
        /// </summary>
        public Pkcs11(string libraryPath, bool useOsLocking)
        {
            _libHandle = NativeMethods.LoadLibrary(libraryPath);
            if (_libHandle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                Native = new NativeMethods(_libHandle);
                lock (Instances)
                {
                    int count;
                    Instances.TryGetValue(_libHandle, out count);
                    if (count == 0)
                    {
                        Ckr rv = Native.Initialize(new CkCInitializeArgs { Flags = useOsLocking ? CKF_OS_LOCKING_OK : 0 });
                        if (rv != Ckr.CRYPTOKI_ALREADY_INITIALIZED)
                            Pkcs11Exception.Check(rv, "C_Initialize");
                    }
                    Instances[_libHandle] = count + 1;
                }
            }
            catch
            {
                NativeMethods.FreeLibrary(_libHandle);
                _libHandle = IntPtr.Zero;
                throw;
            }
        }

        public Pkcs11Info LibraryInfo
        {
            get
            {
                var info = new CkInfo();
                Pkcs11Exception.Check(Native.GetInfo(ref info), "C_GetInfo");
                return new Pkcs11Info(info);
            }
        }

        /// <summary>
        /// The slots, with tokenPresent only those holding a token.
        /// </summary>
        public List<Pkcs11Slot> GetSlots(bool tokenPresent)
        {
            uint count = 0;
            Pkcs11Exception.Check(Native.GetSlotList(tokenPresent, null, ref count), "C_GetSlotList");
            var slotIds = new uint[count];
            Pkcs11Exception.Check(Native.GetSlotList(tokenPresent, slotIds, ref count), "C_GetSlotList");
            return slotIds.Take((int) count).Select(id => new Pkcs11Slot(this, id)).ToList();
        }

        public Pkcs11SlotInfo GetSlotInfo(uint slotId)
        {
            var info = new CkSlotInfo();
            Pkcs11Exception.Check(Native.GetSlotInfo(slotId, ref info), "C_GetSlotInfo");
            return new Pkcs11SlotInfo(slotId, info);
        }

        /// <summary>
        /// Reports whether a slot changed (a card inserted or removed) and which one. A library
        /// that does not support slot events reports none, so callers that poll keep polling.
        /// </summary>
        public void WaitForSlotEvent(bool dontBlock, out bool eventOccured, out uint slotId)
        {
            slotId = 0;
            Ckr rv = Native.WaitForSlotEvent(dontBlock ? CKF_DONT_BLOCK : 0, ref slotId, IntPtr.Zero);
            eventOccured = rv == Ckr.OK;
            if (rv != Ckr.NO_EVENT && rv != Ckr.FUNCTION_NOT_SUPPORTED)
                Pkcs11Exception.Check(rv, "C_WaitForSlotEvent");
        }

        /// <summary>
        /// Finalizes the library when this is its last live instance, and unloads it. A failing
        /// C_Finalize is not thrown, as Dispose runs in cleanup paths.
        /// </summary>
        public void Dispose()
        {
            if (_libHandle == IntPtr.Zero)
                return;

            lock (Instances)
            {
                int count = Instances[_libHandle] - 1;
                if (count == 0)
                {
                    Instances.Remove(_libHandle);
                    Native.Finalize(IntPtr.Zero);
                }
                else
                {
                    Instances[_libHandle] = count;
                }
            }
            NativeMethods.FreeLibrary(_libHandle);
            _libHandle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The library's own description (C_GetInfo), with the blank padding trimmed.
    /// </summary>
    public class Pkcs11Info
    {
        public string LibraryDescription { get; private set; }
        public string LibraryVersion { get; private set; }

        internal Pkcs11Info(CkInfo info)
        {
            LibraryDescription = Encoding.UTF8.GetString(info.LibraryDescription).TrimEnd();
            LibraryVersion = info.LibraryVersion.ToString();
        }
    }
}
