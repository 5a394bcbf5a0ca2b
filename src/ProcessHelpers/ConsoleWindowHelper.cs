/*
 * Calls Win32 directly to give the process a console window and to show or hide it.
 * ShowWindow(bool) looks up the current console window. If there is none, it allocates one and
 * looks the window up again, then applies SW_SHOW or SW_HIDE to it. CreateAndShowConsole only
 * allocates.
 */
using System;
using System.Runtime.InteropServices;

namespace ProcessHelpers
{
    using EV3;

    static class ConsoleWindowHelper
    {
        private const string tag = "ConsoleWindowHelper";
        private const int ctx = (int)LoggerContext.App;

        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("Kernel32")]
        public static extern void AllocConsole();

        [DllImport("Kernel32")]
        public static extern void FreeConsole();


        public static void CreateAndShowConsole()
        {
            ConsoleWindowHelper.AllocConsole();
        }

        public static void ShowWindow(bool showWindow)
        {
            IntPtr console = GetConsoleWindow();

            // GetConsoleWindow gives zero when the process has no console, so one is allocated and
            // the handle fetched again.
            if (console == IntPtr.Zero)
            {
                ConsoleWindowHelper.AllocConsole();
                Logger.D(ctx, tag ,"Test2");
                console = GetConsoleWindow();
            }

            if (showWindow)
            {
                // This two-argument call resolves to the user32 import, not to this bool overload.
                ShowWindow(console,SW_SHOW);
            }
            else
            {
                ShowWindow(console,SW_HIDE);
            }
        }
    }
}
