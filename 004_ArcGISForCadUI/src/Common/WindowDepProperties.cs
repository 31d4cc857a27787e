/*
 * Two helpers work on window chrome. WindowUtilities clears one style bit of a native window
 * through user32, reading the window's style value and writing it back so that every other bit
 * stays as it was. WindowDepProperties registers four attached properties, a flag and a visibility
 * for minimize and for maximize, that a Window can set in XAML or in code. Nothing in these two
 * classes links the attached properties to the native call.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ArcGISForCad.UI.Common
{
    internal static class WindowUtilities
    {
        /// <summary>
        /// Together with SetWindowLong below, this is used with GWL_STYLE to read and then rewrite
        /// the window's style value.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const int GWL_STYLE = -16;
        /// <summary>
        /// This is a complement, so ANDing a style value with it clears only the 0x00020000 bit and
        /// keeps every other bit.
        /// </summary>
        private const int WS_MINIMIZE = ~0x00020000;

        /// <summary>
        /// WindowInteropHelper.Handle is IntPtr.Zero until the window's native handle exists, so
        /// this overload works only after the window has been created, for example from
        /// SourceInitialized or later.
        /// </summary>
        internal static void DisableWindowMinimize(Window window)
        {
            var hWnd = new WindowInteropHelper(window).Handle;
            DisableWindowMinimize(hWnd);
        }

        internal static void DisableWindowMinimize(IntPtr hWnd)
        {
            // The style is read and then written back as a masked copy of itself, so no other
            // style flag changes.
            var value = GetWindowLong(hWnd, GWL_STYLE);
            SetWindowLong(hWnd, GWL_STYLE, (value & WS_MINIMIZE));
        }
    }

    public class WindowDepProperties
    {
        /// <summary>
        /// The default is false, so a window that never sets this property reads false.
        /// </summary>
        public static readonly DependencyProperty IsMinimizeEnabledProperty =
            DependencyProperty.RegisterAttached("IsMinimizeEnabled", typeof(bool), typeof(WindowDepProperties),
                new PropertyMetadata(false));

        /// <summary>
        /// This attribute makes the property offered in the designer only on Window elements. The
        /// getter and setter still accept any DependencyObject.
        /// </summary>
        [System.Windows.AttachedPropertyBrowsableForType(typeof(System.Windows.Window))]
        public static bool GetIsMinimizeEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsMinimizeEnabledProperty);
        }

        [System.Windows.AttachedPropertyBrowsableForType(typeof(System.Windows.Window))]
        public static void SetIsMinimizeEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsMinimizeEnabledProperty, value);
        }

        /// <summary>
        /// Unlike the flag, the visibility defaults to Visible, so the default flag value and the
        /// default visibility do not match.
        /// </summary>
        public static readonly DependencyProperty MinimizeVisibilityProperty =
            DependencyProperty.RegisterAttached("MinimizeVisibility", typeof(Visibility), typeof(WindowDepProperties),
                new PropertyMetadata(Visibility.Visible));

        [System.Windows.AttachedPropertyBrowsableForType(typeof(System.Windows.Window))]
        public static Visibility GetMinimizeVisibility(DependencyObject obj)
        {
            return (Visibility)obj.GetValue(MinimizeVisibilityProperty);
        }

        [System.Windows.AttachedPropertyBrowsableForType(typeof(System.Windows.Window))]
        public static void SetMinimizeVisibility(DependencyObject obj, Visibility value)
        {
            obj.SetValue(MinimizeVisibilityProperty, value);
        }


        /// <summary>
        /// This mirrors the minimize pair, with the same default of false.
        /// </summary>
        public static readonly DependencyProperty IsMaximizeEnabledProperty =
            DependencyProperty.RegisterAttached("IsMaximizeEnabled", typeof(bool), typeof(WindowDepProperties),
                new PropertyMetadata(false));

        [System.Windows.AttachedPropertyBrowsableForType(typeof(System.Windows.Window))]
        public static bool GetIsMaximizeEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsMaximizeEnabledProperty);
        }

        [System.Windows.AttachedPropertyBrowsableForType(typeof(System.Windows.Window))]
        public static void SetIsMaximizeEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsMaximizeEnabledProperty, value);
        }

        /// <summary>
        /// Like the minimize visibility, this defaults to Visible.
        /// </summary>
        public static readonly DependencyProperty MaximizeVisibilityProperty =
            DependencyProperty.RegisterAttached("MaximizeVisibility", typeof(Visibility), typeof(WindowDepProperties),
                new PropertyMetadata(Visibility.Visible));

        [System.Windows.AttachedPropertyBrowsableForType(typeof(System.Windows.Window))]
        public static Visibility GetMaximizeVisibility(DependencyObject obj)
        {
            return (Visibility)obj.GetValue(MaximizeVisibilityProperty);
        }

        [System.Windows.AttachedPropertyBrowsableForType(typeof(System.Windows.Window))]
        public static void SetMaximizeVisibility(DependencyObject obj, Visibility value)
        {
            obj.SetValue(MaximizeVisibilityProperty, value);
        }
    }
}
