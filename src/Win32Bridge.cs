using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DorriTor
{
    /// <summary>
    /// Win32 calls for what WPF doesn't offer.
    /// </summary>
    public static class Win32Bridge
    {
        private const int   GWL_EXSTYLE             = -20;
        private const int   WS_EX_DLGMODALFRAME     = 0x0001;
        private const int   WM_SETICON              = 0x0080;
        private const uint  SWP_NOSIZE              = 0x0001;
        private const uint  SWP_NOMOVE              = 0x0002;
        private const uint  SWP_NOZORDER            = 0x0004;
        private const uint  SWP_FRAMECHANGED        = 0x0020;
        private const int   WTA_NONCLIENT           = 1;
        private const uint  WTNCA_NODRAWCAPTION     = 0x0001;
        private const uint  WTNCA_NODRAWICON        = 0x0002;

        [StructLayout(LayoutKind.Sequential)]
        private struct WTA_OPTIONS
        {
            public uint Flags;
            public uint Mask;
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr a_hwnd, int a_index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr a_hwnd, int a_index, int a_newLong);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr a_hwnd, int a_message, IntPtr a_wParam, IntPtr a_lParam);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr a_hwnd, IntPtr a_insertAfter, int a_x, int a_y, int a_cx, int a_cy, uint a_flags);

        [DllImport("uxtheme.dll")]
        private static extern int SetWindowThemeAttribute(IntPtr a_hwnd, int a_attribute, ref WTA_OPTIONS a_options, uint a_size);

        /// <summary>
        /// Hides the caption's icon and title text; Window.Title stays set, so the taskbar and
        /// Alt+Tab still show it. Call it from OnSourceInitialized, once the handle exists.
        /// </summary>
        public static void HideIconAndTitle(Window a_window)
        {
            IntPtr l_hwnd = new WindowInteropHelper(a_window).Handle;

            // A dialog frame has no icon, and clearing the icons drops the one given by default.
            SetWindowLong(l_hwnd, GWL_EXSTYLE, GetWindowLong(l_hwnd, GWL_EXSTYLE) | WS_EX_DLGMODALFRAME);
            SendMessage(l_hwnd, WM_SETICON, new IntPtr(0), IntPtr.Zero);
            SendMessage(l_hwnd, WM_SETICON, new IntPtr(1), IntPtr.Zero);
            SetWindowPos(l_hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);

            WTA_OPTIONS l_options = new WTA_OPTIONS();
            l_options.Flags = WTNCA_NODRAWCAPTION | WTNCA_NODRAWICON;
            l_options.Mask = WTNCA_NODRAWCAPTION | WTNCA_NODRAWICON;
            SetWindowThemeAttribute(l_hwnd, WTA_NONCLIENT, ref l_options, (uint)Marshal.SizeOf(typeof(WTA_OPTIONS)));
        }
    }
}
