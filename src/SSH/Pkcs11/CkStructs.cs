using System;
using System.Runtime.InteropServices;

namespace ReSI.SSH.Pkcs11
{
    // The native structs of the Windows cryptoki ABI: CK_ULONG is 32 bits and every struct is
    // packed to 1 byte, so field order and sizes must stay exactly as declared here.

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CkVersion
    {
        public byte Major;
        public byte Minor;

        public override string ToString()
        {
            return string.Format("{0}.{1}", Major, Minor);
        }
    }

    /// <summary>
    /// CK_INFO (72 bytes); the text fields are blank padded and not terminated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CkInfo
    {
        public CkVersion CryptokiVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ManufacturerId;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] LibraryDescription;
        public CkVersion LibraryVersion;
    }

    /// <summary>
    /// CK_SLOT_INFO (104 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CkSlotInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Description;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ManufacturerId;
        public uint Flags;
        public CkVersion HardwareVersion;
        public CkVersion FirmwareVersion;
    }

    /// <summary>
    /// CK_TOKEN_INFO (160 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CkTokenInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Label;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ManufacturerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Model;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] SerialNumber;
        public uint Flags;
        public uint MaxSessionCount;
        public uint SessionCount;
        public uint MaxRwSessionCount;
        public uint RwSessionCount;
        public uint MaxPinLen;
        public uint MinPinLen;
        public uint TotalPublicMemory;
        public uint FreePublicMemory;
        public uint TotalPrivateMemory;
        public uint FreePrivateMemory;
        public CkVersion HardwareVersion;
        public CkVersion FirmwareVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] UtcTime;
    }

    /// <summary>
    /// CK_SESSION_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CkSessionInfo
    {
        public uint SlotId;
        public uint State;
        public uint Flags;
        public uint DeviceError;
    }

    /// <summary>
    /// CK_MECHANISM; Parameter points to unmanaged memory, or is zero for mechanisms without one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CkMechanism
    {
        public uint Mechanism;
        public IntPtr Parameter;
        public uint ParameterLen;
    }

    /// <summary>
    /// CK_ATTRIBUTE; Value points to unmanaged memory of ValueLen bytes, or is zero when the call
    /// only asks for the length. A ValueLen of 0xFFFFFFFF means the value cannot be had.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CkAttribute
    {
        public uint Type;
        public IntPtr Value;
        public uint ValueLen;
    }
}
