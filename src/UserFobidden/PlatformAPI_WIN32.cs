using System;
using WindowsShell;

namespace UserFobidden
{
    public static class PlatformAPI_WIN32
    {
        /// <summary>
        /// The process's whole command line, program path first, as Windows gives it (an argument
        /// with spaces in quotes).
        /// </summary>
        public static string GetCmdline()
        {
            return Environment.CommandLine;
        }

        public static void MessageBox(IntPtr owner, string text, string caption, int type)
        {
            Shell.MessageBox(owner, text, caption, type);
        }

        /// <summary>
        /// Hides the given window, or this program's own when none is given.
        /// </summary>
        public static void HideMe(IntPtr? window = null)
        {
            Shell.ShowWindow(window ?? IntPtr.Zero, Shell.SW_HIDE);
        }
    }
}
