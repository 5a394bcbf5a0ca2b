/*
 * Wraps the few user32 calls that embed the web view's window in another window and size it there.
 * SetWin32ParentingAndStyle makes the guest a borderless child of the host, so SetWindowPos then
 * places it in the host's client coordinates. SetWindowZeroSize shrinks it to nothing without
 * moving it.
 */
using System;
using System.Runtime.InteropServices;

namespace WebBrowserProcess
{
    /// <summary>
    /// user32 calls that embed the web view's window in the host's window.
    /// </summary>
    public static class Win32APIs
    {
        [Flags]
        public enum SWP : uint
        {
            NOMOVE = 0x0002,
            NOZORDER = 0x0004,
            NOACTIVATE = 0x0010,
            ASYNCWINDOWPOS = 0x4000
        }

        private const int GWL_STYLE = -16;
        private const int WS_CHILD = 0x40000000;
        private const int WS_POPUP = unchecked((int)0x80000000);
        private const int WS_CAPTION = 0x00C00000;
        private const int WS_THICKFRAME = 0x00040000;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SWP uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Makes the guest a borderless child window of the host.
        /// </summary>
        public static void SetWin32ParentingAndStyle(IntPtr host, IntPtr guest)
        {
            int style = GetWindowLong(guest, GWL_STYLE);
            // Clears the popup, caption and resizing-frame bits and sets the child bit before
            // reparenting, keeping every other style bit.
            SetWindowLong(guest, GWL_STYLE, (style & ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME)) | WS_CHILD);
            SetParent(guest, host);
        }

        public static void SetWindowZeroSize(IntPtr guest)
        {
            // With NOMOVE the zero X and Y are ignored, so the window keeps its position and only
            // its size becomes zero; Z order and activation stay unchanged.
            SetWindowPos(guest, IntPtr.Zero, 0, 0, 0, 0, SWP.NOMOVE | SWP.NOZORDER | SWP.NOACTIVATE);
        }
    }
}
