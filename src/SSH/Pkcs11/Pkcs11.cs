/*
 * Wraps a PKCS#11 module loaded as a native library. NativeMethods resolves the module's C_ entry
 * points from a library handle into callable delegates, and the info classes turn native slot and
 * token structures into read-only managed values. The handle must come from LoadLibrary before
 * NativeMethods is built, and every delegate stays valid only while that library remains loaded.
 * Text fields in the native structures are fixed-length byte arrays, so they are decoded as UTF-8
 * and their trailing padding is trimmed.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;

using System.Numerics;

using Renci.SshNet.Security;
using Renci.SshNet.Common;

using System.Timers;
using ReSI.Helpers;
using log4net.Appender;

namespace ReSI.SSH.Pkcs11
{
  public class Pkcs11SlotInfo
  {
    public readonly uint Id;
    public readonly string Description;
    public readonly string ManufacturerId;
    public readonly uint Flags;
    public readonly string HardwareVersion;
    public readonly string FirmwareVersion;

    internal Pkcs11SlotInfo(uint slotId, CkSlotInfo info)
    {
      Id = slotId;
      // PKCS#11 pads fixed-size text fields with blanks, so TrimEnd turns a padded description
      // into its plain text.
      Description = Encoding.UTF8.GetString(info.Description).TrimEnd();
      ManufacturerId = Encoding.UTF8.GetString(info.ManufacturerId).TrimEnd();
      Flags = info.Flags;
      HardwareVersion = info.HardwareVersion.ToString();
      FirmwareVersion = info.FirmwareVersion.ToString();
    }
  }

  /// <summary>
  /// Decodes selected bits of a token's flag word; e.g. flags 0x00000404 give LoginRequired and
  /// TokenInitialized true, and UserPinLocked and ProtectedAuthenticationPath false.
  /// </summary>
  public class Pkcs11TokenFlags
  {
    public bool LoginRequired { get { return (_flags & 0x00000004u) == 0x00000004u; } }
    public bool UserPinLocked { get { return (_flags & 0x00040000u) == 0x00040000u; } }
    public bool TokenInitialized { get { return (_flags & 0x00000400u) == 0x00000400u; } }
    public bool ProtectedAuthenticationPath { get { return (_flags & 0x00000100u) == 0x00000100u; } }

    private readonly uint _flags;

    internal Pkcs11TokenFlags(uint flags)
    {
      _flags = flags;
    }
  }

  public class Pkcs11TokenInfo
  {
    public readonly uint SlotId;
    public readonly string Label;
    public readonly string ManufacturerId;
    public readonly string Model;
    public readonly string SerialNumber;
    public readonly Pkcs11TokenFlags TokenFlags;
    public readonly uint MaxSessionCount;
    public readonly uint SessionCount;
    public readonly uint MaxRwSessionCount;
    public readonly uint RwSessionCount;
    public readonly uint MaxPinLen;
    public readonly uint MinPinLen;
    public readonly uint TotalPublicMemory;
    public readonly uint FreePublicMemory;
    public readonly uint TotalPrivateMemory;
    public readonly uint FreePrivateMemory;
    public readonly string HardwareVersion;
    public readonly string FirmwareVersion;
    public readonly string UtcTimeString;

    internal Pkcs11TokenInfo(uint slotId, CkTokenInfo info)
    {
      SlotId = slotId;
      Label = Encoding.UTF8.GetString(info.Label).TrimEnd();
      ManufacturerId = Encoding.UTF8.GetString(info.ManufacturerId).TrimEnd();
      Model = Encoding.UTF8.GetString(info.Model).TrimEnd();
      SerialNumber = Encoding.UTF8.GetString(info.SerialNumber).TrimEnd();
      TokenFlags = new Pkcs11TokenFlags(info.Flags);
      MaxSessionCount = info.MaxSessionCount;
      SessionCount = info.SessionCount;
      MaxRwSessionCount = info.MaxRwSessionCount;
      RwSessionCount = info.RwSessionCount;
      MaxPinLen = info.MaxPinLen;
      MinPinLen = info.MinPinLen;
      TotalPublicMemory = info.TotalPublicMemory;
      FreePublicMemory = info.FreePublicMemory;
      TotalPrivateMemory = info.TotalPrivateMemory;
      FreePrivateMemory = info.FreePrivateMemory;
      HardwareVersion = info.HardwareVersion.ToString();
      FirmwareVersion = info.FirmwareVersion.ToString();
      // The token's time field is decoded like the other text fields, with trailing blanks
      // removed.
      UtcTimeString = Encoding.UTF8.GetString(info.UtcTime).TrimEnd();
    }


  }



  public class NativeMethods
  {
    /// <summary>
    /// With best-fit mapping off and ThrowOnUnmappableChar on, a name that the ANSI code page
    /// cannot represent throws instead of being silently altered.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    internal static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)]string lpProcName);

    [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    internal static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]string lpFileName);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern bool FreeLibrary(IntPtr hModule);

    /// <summary>
    /// Each field holds one module function resolved in the constructor; FreeLibrary on the handle
    /// leaves these delegates pointing at unloaded code.
    /// </summary>
    internal InitializeDelegate Initialize;
    internal FinalizeDelegate Finalize;
    internal GetInfoDelegate GetInfo;
    internal GetSlotListDelegate GetSlotList;
    internal GetSlotInfoDelegate GetSlotInfo;
    internal GetTokenInfoDelegate GetTokenInfo;
    internal OpenSessionDelegate OpenSession;
    internal CloseSessionDelegate CloseSession;
    internal GetSessionInfoDelegate GetSessionInfo;
    internal LoginDelegate Login;
    internal LogoutDelegate Logout;

    internal VerifyInitDelegate VerifyInit;
    internal VerifyDelegate Verify;

    internal GenerateKeyPairDelegate GenerateKeyPair;

    internal SignInitDelegate SignInit;
    internal SignDelegate Sign;

    internal FindObjectsInitDelegate FindObjectsInit;
    internal FindObjectsDelegate FindObjects;
    internal FindObjectsFinalDelegate FindObjectsFinal;

    internal GetAttributeValueDelegate GetAttributeValue;

    internal WaitForSlotEventDelegate WaitForSlotEvent;

    /// <summary>
    /// The handle is used only for lookups and this class never frees it, so whoever loaded it
    /// decides when FreeLibrary runs.
    /// </summary>
    readonly IntPtr _libhandle;
    public NativeMethods(IntPtr libhandle)
    {
      _libhandle = libhandle;

      // The module must export every name listed here: GetProcAddress returns a zero pointer for a
      // missing one, GetDelegateForFunctionPointer then throws, and the whole constructor fails.
      Initialize = GetDelegate<InitializeDelegate>("C_Initialize");
      Finalize = GetDelegate<FinalizeDelegate>("C_Finalize");
      GetInfo = GetDelegate<GetInfoDelegate>("C_GetInfo");
      GetSlotList = GetDelegate<GetSlotListDelegate>("C_GetSlotList");
      GetSlotInfo = GetDelegate<GetSlotInfoDelegate>("C_GetSlotInfo");
      GetTokenInfo = GetDelegate<GetTokenInfoDelegate>("C_GetTokenInfo");
      OpenSession = GetDelegate<OpenSessionDelegate>("C_OpenSession");
      CloseSession = GetDelegate<CloseSessionDelegate>("C_CloseSession");
      GetSessionInfo = GetDelegate<GetSessionInfoDelegate>("C_GetSessionInfo");
      Login = GetDelegate<LoginDelegate>("C_Login");
      Logout = GetDelegate<LogoutDelegate>("C_Logout");

      VerifyInit = GetDelegate<VerifyInitDelegate>("C_VerifyInit");
      Verify = GetDelegate<VerifyDelegate>("C_Verify");

      GenerateKeyPair = GetDelegate<GenerateKeyPairDelegate>("C_GenerateKeyPair");

      SignInit = GetDelegate<SignInitDelegate>("C_SignInit");
      Sign = GetDelegate<SignDelegate>("C_Sign");

      FindObjectsInit = GetDelegate<FindObjectsInitDelegate>("C_FindObjectsInit");
      FindObjects = GetDelegate<FindObjectsDelegate>("C_FindObjects");
      FindObjectsFinal = GetDelegate<FindObjectsFinalDelegate>("C_FindObjectsFinal");

      GetAttributeValue = GetDelegate<GetAttributeValueDelegate>("C_GetAttributeValue");

      WaitForSlotEvent = GetDelegate<WaitForSlotEventDelegate>("C_WaitForSlotEvent");
    }

    T GetDelegate<T>(string name)
    {
      // The result is cast through object because a Delegate cannot be converted straight to an
      // unconstrained type parameter.
      return (T)(object)Marshal.GetDelegateForFunctionPointer(GetProcAddress(_libhandle, name), typeof(T));
    }
  }
}
