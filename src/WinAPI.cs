/*
 * Finds the screen rectangle of the taskbar's notification area through user32: first the
 * top-level Shell_TrayWnd window, then its first TrayNotifyWnd child, whose window rectangle is
 * read and returned.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SmartKeyboardWedge
{
    static class WinAPI
    {
        /// <summary>
        /// Sequential layout keeps the four ints in the order of the native RECT, so GetWindowRect
        /// can fill them in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        // Screen rectangle of the taskbar's notification area.
        public static Rectangle GetTrayRectangle()
        {
            IntPtr tray = FindWindowEx(FindWindow("Shell_TrayWnd", null), IntPtr.Zero, "TrayNotifyWnd", null);
            GetWindowRect(tray, out RECT r);
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }
    }
}
