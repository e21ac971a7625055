/*
 * Holds the arguments for a PKCS#11 C_Initialize call, laid out in declared field order with
 * one-byte packing so it can be marshalled to native code.
 */
using System;
using System.Runtime.InteropServices;

namespace ReSI.SSH.Pkcs11 {
  [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
  public class CkCInitializeArgs {
    public IntPtr CreateMutex = IntPtr.Zero;
    public IntPtr DestroyMutex = IntPtr.Zero;
    public IntPtr LockMutex = IntPtr.Zero;
    public IntPtr UnlockMutex = IntPtr.Zero;
    public UInt32 Flags = 0;
    public IntPtr Reserved = IntPtr.Zero;
  }
}
