using System;
using System.Linq;
using System.Net.NetworkInformation;
using WindowsShell;

namespace RalroNor
{
    public static class PlatformAPI
    {
        /// <summary>
        /// The hardware address (hex digits) of the first adapter that is up and not loopback, or
        /// "" when there is none.
        /// </summary>
        public static string GetMacAddress()
        {
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item =>
                item.OperationalStatus == OperationalStatus.Up &&
                item.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return adapter == null ? string.Empty : adapter.GetPhysicalAddress().ToString();
        }
    }

    public static class LauncherWindow
    {
        /// <summary>
        /// Minimises this program's window; false when that fails.
        /// </summary>
        public static bool TryMinimizeWindow()
        {
            return Shell.ShowWindow(IntPtr.Zero, Shell.SW_MINIMIZE);
        }
    }

    public static class WindowsFolderTreeBrowser
    {
        /// <summary>
        /// Shows the folder-tree dialog with the title; false (folder null) when it is cancelled.
        /// </summary>
        public static bool TryBrowseFolderTree(out string folder, string title)
        {
            folder = Shell.BrowseForFolder(title);
            return !string.IsNullOrEmpty(folder);
        }
    }
}
