using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ReSI.Helpers;

namespace ReSI.Extensions
{
    public static class UIHelper
    {
        /// <summary>
        /// Searches the visual tree below <paramref name="parent"/>, depth first, for an element of
        /// type T named <paramref name="childName"/>. Returns null when there is none; elements
        /// not built yet (templates not applied, tabs not shown) are not found.
        /// </summary>
        public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
        {
            if (!(parent is Visual || parent is Visual3D))
                return null;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                var element = child as FrameworkElement;
                if (child is T && element != null && element.Name == childName)
                    return (T)child;

                T found = FindChild<T>(child, childName);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The window handle of the window that shows <paramref name="visual"/>, for WinForms
        /// dialogs; null while it is not shown.
        /// </summary>
        public static System.Windows.Forms.IWin32Window GetIWin32Window(this Visual visual)
        {
            var source = PresentationSource.FromVisual(visual) as HwndSource;
            return source == null ? null : new Win32Window(source.Handle);
        }
    }
}
