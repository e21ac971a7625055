// Stand-in for Hardcodet.Wpf.TaskbarNotification.TaskbarIcon (NuGet Hardcodet.NotifyIcon.Wpf): a WPF
// element that puts a System.Windows.Forms.NotifyIcon into the notification area. Only the members
// ReSI uses; the tooltip is the native one showing ToolTipText.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Size = System.Windows.Size;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// An icon in the notification area with a tooltip text, a context menu (FrameworkElement.ContextMenu,
    /// opened by a right click), a double-click event and custom balloons shown above the taskbar.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        #region Dependency properties and events

        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register("IconSource", typeof(ImageSource), typeof(TaskbarIcon),
                                        new FrameworkPropertyMetadata(null, OnIconSourceChanged));

        public static readonly DependencyProperty ToolTipTextProperty =
            DependencyProperty.Register("ToolTipText", typeof(string), typeof(TaskbarIcon),
                                        new FrameworkPropertyMetadata(string.Empty, OnToolTipTextChanged));

        /// <summary>
        /// Set on a balloon (inherited by its children): the TaskbarIcon that shows it.
        /// </summary>
        public static readonly DependencyProperty ParentTaskbarIconProperty =
            DependencyProperty.RegisterAttached("ParentTaskbarIcon", typeof(TaskbarIcon), typeof(TaskbarIcon),
                                                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly RoutedEvent TrayMouseDoubleClickEvent =
            EventManager.RegisterRoutedEvent("TrayMouseDoubleClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        /// <summary>
        /// Attached event of a custom tray tooltip when it opens. This stand-in shows only the native
        /// tooltip (ToolTipText), so it raises none.
        /// </summary>
        public static readonly RoutedEvent ToolTipOpenedEvent =
            EventManager.RegisterRoutedEvent("ToolTipOpened", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        /// <summary>
        /// Attached event of a custom tray tooltip when it closes. This stand-in shows only the native
        /// tooltip (ToolTipText), so it raises none.
        /// </summary>
        public static readonly RoutedEvent ToolTipCloseEvent =
            EventManager.RegisterRoutedEvent("ToolTipClose", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        /// <summary>The icon shown; when null, the program's own icon.</summary>
        public ImageSource IconSource
        {
            get { return (ImageSource)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        /// <summary>The text of the icon's tooltip (at most 63 characters are shown).</summary>
        public string ToolTipText
        {
            get { return (string)GetValue(ToolTipTextProperty); }
            set { SetValue(ToolTipTextProperty, value); }
        }

        /// <summary>Raised when the icon is double-clicked with the left mouse button.</summary>
        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add { AddHandler(TrayMouseDoubleClickEvent, value); }
            remove { RemoveHandler(TrayMouseDoubleClickEvent, value); }
        }

        /// <summary>
        /// The TaskbarIcon that shows the balloon <paramref name="element"/> is (or is inside of); null otherwise.
        /// </summary>
        public static TaskbarIcon GetParentTaskbarIcon(DependencyObject element)
        {
            return (TaskbarIcon)element.GetValue(ParentTaskbarIconProperty);
        }

        public static void SetParentTaskbarIcon(DependencyObject element, TaskbarIcon value)
        {
            element.SetValue(ParentTaskbarIconProperty, value);
        }

        #endregion

        #region Fields

        private Forms.NotifyIcon _notifyIcon;
        private Popup _balloon;
        private DispatcherTimer _balloonTimer;

        #endregion

        public TaskbarIcon()
        {
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            _notifyIcon = new Forms.NotifyIcon { Icon = ProgramIcon(), Visible = true };
            _notifyIcon.MouseDoubleClick += (sender, args) =>
            {
                if (args.Button == Forms.MouseButtons.Left)
                    RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
            };
            _notifyIcon.MouseUp += (sender, args) =>
            {
                if (args.Button == Forms.MouseButtons.Right)
                    ShowContextMenu();
            };

            // The icon leaves the notification area when the program ends, also without Dispose.
            Dispatcher.ShutdownStarted += (sender, args) => Dispose();
        }

        #region Balloon

        /// <summary>
        /// Shows <paramref name="balloon"/> above the notification area, replacing a balloon already
        /// shown, and closes it after <paramref name="timeout"/> milliseconds unless that is null.
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            if (balloon == null)
                throw new ArgumentNullException("balloon");

            CloseBalloon();

            SetParentTaskbarIcon(balloon, this);
            balloon.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Rect area = SystemParameters.WorkArea;
            _balloon = new Popup
            {
                AllowsTransparency = true,
                PopupAnimation = animation,
                Placement = PlacementMode.AbsolutePoint,
                StaysOpen = true,
                HorizontalOffset = area.Right - balloon.DesiredSize.Width - 2,
                VerticalOffset = area.Bottom - balloon.DesiredSize.Height - 2,
                Child = balloon
            };
            _balloon.IsOpen = true;

            if (timeout.HasValue)
            {
                _balloonTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout.Value) };
                _balloonTimer.Tick += (sender, args) => CloseBalloon();
                _balloonTimer.Start();
            }
        }

        /// <summary>
        /// Closes the balloon shown, if any.
        /// </summary>
        public void CloseBalloon()
        {
            if (_balloonTimer != null)
            {
                _balloonTimer.Stop();
                _balloonTimer = null;
            }

            if (_balloon == null)
                return;

            _balloon.IsOpen = false;
            var balloon = _balloon.Child;
            _balloon.Child = null;
            if (balloon != null)
                balloon.ClearValue(ParentTaskbarIconProperty);
            _balloon = null;
        }

        #endregion

        /// <summary>
        /// Removes the icon from the notification area and closes the balloon.
        /// </summary>
        public void Dispose()
        {
            CloseBalloon();
            if (_notifyIcon == null)
                return;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        #region Helpers

        private void ShowContextMenu()
        {
            if (ContextMenu == null)
                return;

            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;

            // The menu's window must be the foreground window, or it does not close when the user
            // clicks elsewhere.
            var source = PresentationSource.FromVisual(ContextMenu) as HwndSource;
            if (source != null)
                SetForegroundWindow(source.Handle);
        }

        private static void OnIconSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var taskbarIcon = (TaskbarIcon)d;
            if (taskbarIcon._notifyIcon == null)
                return;
            taskbarIcon._notifyIcon.Icon = ToIcon(e.NewValue as ImageSource) ?? ProgramIcon();
        }

        private static void OnToolTipTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var taskbarIcon = (TaskbarIcon)d;
            if (taskbarIcon._notifyIcon == null)
                return;
            // NotifyIcon refuses texts longer than 63 characters.
            var text = (string)e.NewValue ?? string.Empty;
            taskbarIcon._notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        /// <summary>
        /// The icon of the program's executable, or the system's application icon.
        /// </summary>
        private static Icon ProgramIcon()
        {
            try
            {
                Assembly entry = Assembly.GetEntryAssembly();
                if (entry != null)
                    return Icon.ExtractAssociatedIcon(entry.Location) ?? SystemIcons.Application;
            }
            catch (ArgumentException)
            {
            }
            catch (IOException)
            {
            }
            return SystemIcons.Application;
        }

        /// <summary>
        /// A Win32 icon of a bitmap image source; null for other image sources.
        /// </summary>
        private static Icon ToIcon(ImageSource source)
        {
            var bitmapSource = source as BitmapSource;
            if (bitmapSource == null)
                return null;

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Position = 0;
                using (var bitmap = new Bitmap(stream))
                {
                    IntPtr handle = bitmap.GetHicon();
                    try
                    {
                        return (Icon)Icon.FromHandle(handle).Clone();
                    }
                    finally
                    {
                        DestroyIcon(handle);
                    }
                }
            }
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        #endregion
    }
}
