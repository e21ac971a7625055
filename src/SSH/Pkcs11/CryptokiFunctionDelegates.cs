/*
 * Declares managed delegate types matching the C function signatures of a PKCS#11 (Cryptoki)
 * library, so that function pointers taken from the native module can be called from C#. Every
 * delegate uses the Cdecl calling convention and returns a Ckr result code. Sessions, slots, keys
 * and objects all cross the boundary as uint handles, and outputs come back through ref parameters
 * or caller-supplied arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace ReSI.SSH.Pkcs11
{
    // No unsafe types here (such as void********), because of CLR new 'security features' -> MaxMem exception

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr CloseSessionDelegate(uint session);

    /// <summary>
    /// dataLen is passed by ref, so it carries the capacity of the data buffer in and the length
    /// the library wrote (or needs) back out.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr DecryptDelegate(uint session, byte[] encryptedData, uint encryptedDataLen, byte[] data, ref uint dataLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr DecryptInitDelegate(uint session, ref CkMechanism mechanism, uint key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr FinalizeDelegate(IntPtr reserved);

    /// <summary>
    /// Fills up to maxObjectCount handles into objectId and reports the actual count through
    /// objectCount; PKCS#11 requires this call to sit between FindObjectsInit and FindObjectsFinal
    /// on the same session.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr FindObjectsDelegate(uint session, uint[] objectId, uint maxObjectCount, ref uint objectCount);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr FindObjectsFinalDelegate(uint session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr FindObjectsInitDelegate(uint session, CkAttribute[] template, uint count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr GenerateKeyPairDelegate(uint session, ref CkMechanism mechanism, CkAttribute[] publicKeyTemplate,
        uint publicKeyAttributeCount, CkAttribute[] privateKeyTemplate, uint privateKeyAttributeCount,
        ref uint publicKey, ref uint privateKey);

    /// <summary>
    /// [In, Out] is needed because struct arrays marshal in only by default, so values and lengths
    /// the library writes into the template would otherwise not reach the managed array.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr GetAttributeValueDelegate(uint session, uint objectId,
        [In, Out] CkAttribute[] template, uint count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr GetInfoDelegate(ref CkInfo info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr GetSessionInfoDelegate(uint session, ref CkSessionInfo info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr GetSlotInfoDelegate(uint slotId, ref CkSlotInfo info);

    /// <summary>
    /// U1 marshals the bool as a single byte to match CK_BBOOL; passing a null slotList asks only
    /// for the slot count in count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr GetSlotListDelegate([MarshalAs(UnmanagedType.U1)] bool tokenPresent,
        uint[]/* or null */slotList, ref uint count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr GetTokenInfoDelegate(uint slotId, ref CkTokenInfo info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr InitializeDelegate(CkCInitializeArgs initArgs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr LoginDelegate(uint session, uint userType,  byte[] pin, uint pinLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr LogoutDelegate(uint session);

    /// <summary>
    /// The new session handle is returned through the ref session parameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr OpenSessionDelegate(uint slotId, uint flags, IntPtr application, IntPtr notify, ref uint session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr SignDelegate(uint session, byte[] data, uint dataLen, byte[] signature, ref uint signatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr SignInitDelegate(uint session, ref CkMechanism mechanism, uint key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr VerifyDelegate(uint session, byte[] data, uint dataLen, byte[] signature, uint signatureLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr VerifyInitDelegate(uint session, ref CkMechanism mechanism, uint key);

    /// <summary>
    /// The slot that raised the event is written back through the ref slot parameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate Ckr WaitForSlotEventDelegate(uint flags, ref uint slot, IntPtr reserved);
}
