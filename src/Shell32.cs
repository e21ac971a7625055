using System;
using System.Runtime.InteropServices;

namespace ReSI
{
    /// <summary>
    /// The shell32 calls IconReader makes to read the system's file and folder icons.
    /// </summary>
    internal static class Shell32
    {
        #region Constants

        /// <summary>Get the icon (SHFILEINFO.hIcon and iIcon).</summary>
        public const uint SHGFI_ICON = 0x000000100;
        /// <summary>Add the link overlay to the icon.</summary>
        public const uint SHGFI_LINKOVERLAY = 0x000008000;
        /// <summary>Get the open state of a folder's icon.</summary>
        public const uint SHGFI_OPENICON = 0x000000002;
        /// <summary>Judge by the name and the given attributes only; the file need not exist.</summary>
        public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;

        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        /// <summary>The system image list of 48x48 icons.</summary>
        public const int SHIL_EXTRALARGE = 0x2;

        /// <summary>The interface id of IImageList.</summary>
        public const string IID_IIMAGELIST = "46EB5926-582E-4017-9FDF-E8998DAA0950";

        private const int MAX_PATH = 260;
        private const int NAMESIZE = 80;

        #endregion

        #region Types

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NAMESIZE)]
            public string szTypeName;
        }

        /// <summary>
        /// The COM image list of the shell. Only GetIcon is called; the methods before it are
        /// declared to keep its place in the interface.
        /// </summary>
        [ComImport]
        [Guid(IID_IIMAGELIST)]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IImageList
        {
            [PreserveSig]
            int Add(IntPtr hbmImage, IntPtr hbmMask, ref int pi);

            [PreserveSig]
            int ReplaceIcon(int i, IntPtr hicon, ref int pi);

            [PreserveSig]
            int SetOverlayImage(int iImage, int iOverlay);

            [PreserveSig]
            int Replace(int i, IntPtr hbmImage, IntPtr hbmMask);

            [PreserveSig]
            int AddMasked(IntPtr hbmImage, int crMask, ref int pi);

            [PreserveSig]
            int Draw(IntPtr pimldp);

            [PreserveSig]
            int Remove(int i);

            /// <summary>Creates an icon of image <paramref name="i"/>; the caller destroys it.</summary>
            [PreserveSig]
            int GetIcon(int i, int flags, ref IntPtr picon);
        }

        #endregion

        #region Functions

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>The system image list of the given size (exported by ordinal 727 only on older systems).</summary>
        [DllImport("shell32.dll", EntryPoint = "#727")]
        public static extern int SHGetImageList(int iImageList, ref Guid riid, out IImageList ppv);

        #endregion
    }
}
