// Stand-in for the Windows functions the launcher has no .NET form of: the message box
// (user32 MessageBox), showing, hiding and minimising its window (user32 ShowWindow) and the
// folder-tree dialog (shell32 SHBrowseForFolder). The "screen" here is the player's console.
using System;
using UnityEngine.StandIn;

namespace WindowsShell
{
    public static class Shell
    {
        public const int SW_HIDE = 0;
        public const int SW_MINIMIZE = 6;

        /// <summary>
        /// Prints the caption and text; the box is answered with OK at once.
        /// </summary>
        public static void MessageBox(IntPtr owner, string text, string caption, int type)
        {
            Console.WriteLine("[MessageBox] " + caption + ": " + text + " [确定]");
        }

        /// <summary>
        /// Prints the window's new state; true, as for a window that exists.
        /// </summary>
        public static bool ShowWindow(IntPtr window, int command)
        {
            string state = command == SW_HIDE ? "已隐藏" : "已最小化";
            Console.WriteLine("[Window] " + state);
            return true;
        }

        /// <summary>
        /// Prints the dialog's title and takes the next console line as the chosen folder; an empty
        /// line or the end of input cancels (null).
        /// </summary>
        public static string BrowseForFolder(string title)
        {
            Console.WriteLine("[选择文件夹] " + title + "（输入文件夹路径，空行取消）");
            string line = HostConsole.ReadLine();
            return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
        }
    }
}
