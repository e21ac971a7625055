using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.IO;
using System.Drawing.Imaging;

namespace ReSI
{
    /// <summary>
    /// Provides static methods to read system icons for both folders and files.
    /// </summary>
    /// <example>
    /// <code>IconReader.GetFileIcon("c:\\general.xls", false);</code>
    /// </example>
    public class IconReader
    {
        #region member variables

        /// <summary>
        /// Options to specify the size of icons to return.
        /// </summary>
        public enum IconSize
        {
            /// <summary>
            /// Specify large icon - 32 pixels by 32 pixels.
            /// </summary>
            Large = 0,
            /// <summary>
            /// Specify small icon - 16 pixels by 16 pixels.
            /// </summary>
            Small = 1
        }


        /// <summary>
        /// Options to specify whether folders should be in the open or closed state.
        /// </summary>
        public enum FolderType
        {
            /// <summary>
            /// Specify open folder.
            /// </summary>
            Open = 0,
            /// <summary>
            /// Specify closed folder.
            /// </summary>
            Closed = 1
        }



        #endregion

        #region get icon from extension

        /// <summary>
        /// Get an icon from extension (with file or directory flag)
        /// </summary>
        /// <param name="extension">Extension</param> 
        /// <param name="isdirectory">isdirectory</param>
        /// <returns>BitmapImage for Icon</returns>
        public static BitmapImage GetIconFromExtension(string extension, bool isdirectory = false)
        {
            // Every directory gets the same closed-folder icon, whatever the extension.
            var icon = isdirectory ? GetFolderIcon(FolderType.Closed) : GetFileIcon(extension, false);

            var stream = new MemoryStream();
            // The icon is saved as PNG so its transparency carries over into WPF.
            using (var bitmap = icon.ToBitmap())
                bitmap.Save(stream, ImageFormat.Png);
            icon.Dispose();
            
            // imagestream -> memorystream -> bitmapsource
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // Save leaves the position at the end of the stream. Without this rewind the decoder
            // would find no data.
            stream.Seek(0, SeekOrigin.Begin);
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();

            return bitmapImage;
        }

        #endregion

        #region File icon

        /// <summary>
        /// Used to access system folder and file icons.
        /// </summary>
        /// <param name="name">
        /// Used to indicate a path to a specific file.
        /// </param>
        /// <param name="linkOverlay">Whether to include the link icon.</param>
        /// <returns>System.Drawing.Icon</returns>
        public static Icon GetFileIcon(string name, bool linkOverlay)
        {
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();

            // SHGFI_USEFILEATTRIBUTES makes the shell judge by the name and the given attribute
            // alone. The file need not exist, and a bare extension such as ".xls" is enough.
            uint flags = Shell32.SHGFI_ICON | Shell32.SHGFI_USEFILEATTRIBUTES;

            if (linkOverlay)
                flags += Shell32.SHGFI_LINKOVERLAY;

            Shell32.SHGetFileInfo(name,
                                Shell32.FILE_ATTRIBUTE_NORMAL,
                                ref shfi,
                                (uint)Marshal.SizeOf(shfi),
                                flags);

            // Copy (clone) the returned icon to a new object, thus allowing us to clean-up properly
            var extralargesize = Shell32.SHIL_EXTRALARGE;
            // iIcon indexes the system image list, and the same index is valid in every size of
            // that list. It therefore picks the same icon from the 48x48 list.
            var iconguid = new System.Guid(Shell32.IID_IIMAGELIST);
            var icon_index = shfi.iIcon;
            Shell32.IImageList iml;
            Shell32.SHGetImageList(extralargesize, ref iconguid, out iml);
            System.IntPtr hIcon = System.IntPtr.Zero;
            var ILD_TRANSPARENT = 1;
            iml.GetIcon(icon_index, ILD_TRANSPARENT, ref hIcon);

            var icon = (Icon)Icon.FromHandle(hIcon).Clone(); // Get the Icon object from the handle
            DestroyIcon(hIcon);
            DestroyIcon(shfi.hIcon);
            return icon;

        }

        #endregion

        #region Folder icon

        /// <summary>
        /// Used to access system folder icons.
        /// </summary>
        /// <param name="folderType">Specify open or closed folder icon.</param>
        /// <returns>System.Drawing.Icon</returns>
        public static Icon GetFolderIcon(FolderType folderType)
        {
            uint flags = Shell32.SHGFI_ICON | Shell32.SHGFI_USEFILEATTRIBUTES;

            if (FolderType.Open == folderType)
            {
                flags += Shell32.SHGFI_OPENICON;
            }

            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            // With the attribute flag set, this path only has to look like a directory and is not
            // read, so the result is the generic folder icon.
            Shell32.SHGetFileInfo("C:\\Windows",
                                Shell32.FILE_ATTRIBUTE_DIRECTORY,
                                ref shfi,
                                (uint)Marshal.SizeOf(shfi),
                                flags);

            // Copy (clone) the returned icon to a new object, thus allowing us to clean-up properly
            var extralargesize = Shell32.SHIL_EXTRALARGE;
            var iconguid = new System.Guid(Shell32.IID_IIMAGELIST);
            var icon_index = shfi.iIcon;
            Shell32.IImageList iml;
            Shell32.SHGetImageList(extralargesize, ref iconguid, out iml);
            System.IntPtr hIcon = System.IntPtr.Zero;
            var ILD_TRANSPARENT = 1;
            iml.GetIcon(icon_index, ILD_TRANSPARENT, ref hIcon);

            var icon = (Icon)Icon.FromHandle(hIcon).Clone(); // Get the Icon object from the handle
            DestroyIcon(hIcon);
            DestroyIcon(shfi.hIcon);
            return icon;
        }

        #endregion

        /// <summary>
        /// Frees an icon handle that SHGetFileInfo or IImageList.GetIcon created.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(System.IntPtr hIcon);
    }
}
