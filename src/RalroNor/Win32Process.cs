using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Debug = UnityEngine.Debug;

namespace RalroNor
{
    /// <summary>
    /// Starting the game, finding a process's executable and asking other launcher instances to
    /// close. On Linux the image path comes from /proc; under Mono, where every program's image is
    /// the runtime, instances are told apart by the main assembly on their command line.
    /// </summary>
    public static class Win32Process
    {
        private static readonly bool HasProc = Directory.Exists("/proc/self");
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// Starts the file directly (no shell) with its own folder as working folder.
        /// </summary>
        public static bool TryStartProcess(string executablePath, string arguments, out int processId, out string error)
        {
            processId = 0;
            try
            {
                string fullPath = Path.GetFullPath(executablePath);
                var startInfo = new ProcessStartInfo(fullPath, arguments)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(fullPath)
                };
                using (Process process = Process.Start(startInfo))
                {
                    processId = process.Id;
                }
                error = null;
                return true;
            }
            catch (Exception e)
            {
                error = "启动进程失败：" + e.Message;
                return false;
            }
        }

        public static bool TryGetExecutablePath(int processId, out string path, out string error)
        {
            try
            {
                path = HasProc ? ReadLink("/proc/" + processId + "/exe") : null;
                if (string.IsNullOrEmpty(path))
                {
                    using (Process process = Process.GetProcessById(processId))
                    {
                        path = process.MainModule.FileName;
                    }
                }
                error = null;
                return true;
            }
            catch (Exception e)
            {
                path = null;
                error = "无法取得进程 " + processId + " 的程序路径：" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Asks every other running instance of this program (same process name and image path
        /// as executablePath and, under Mono, same main assembly) to close its window.
        /// </summary>
        public static bool TryRequestLauncherExit(string executablePath, int currentProcessId,
            out LauncherExitRequest request, out string error)
        {
            request = null;
            var others = new List<Process>();
            try
            {
                // The name other processes of this image are listed under (Mono lists itself by its
                // assembly's name but every other Mono program by the runtime's).
                string processName = Path.GetFileNameWithoutExtension(executablePath);
                string mainAssembly = GetMainAssembly(currentProcessId);
                foreach (Process candidate in Process.GetProcessesByName(processName))
                {
                    if (candidate.Id != currentProcessId && IsSameProgram(candidate.Id, executablePath, mainAssembly))
                    {
                        others.Add(candidate);
                    }
                    else
                    {
                        candidate.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                others.ForEach(process => process.Dispose());
                error = "无法查找旧Launcher进程：" + e.Message;
                return false;
            }

            foreach (Process other in others)
            {
                try
                {
                    Debug.Log("[LauncherExit] close_requested pid=" + other.Id);
                    other.CloseMainWindow();
                }
                catch (InvalidOperationException)
                {
                    // The process has already gone.
                }
            }
            request = new LauncherExitRequest(others);
            error = null;
            return true;
        }

        private static bool IsSameProgram(int processId, string executablePath, string mainAssembly)
        {
            try
            {
                return TryGetExecutablePath(processId, out string image, out _)
                    && SamePath(image, executablePath)
                    && (mainAssembly == null || SamePath(GetMainAssembly(processId), mainAssembly));
            }
            catch (Exception)
            {
                // A process that ended or cannot be read is not taken for a launcher.
                return false;
            }
        }

        /// <summary>
        /// Under Mono on Linux: the full path of the first argument after the runtime's own options
        /// on the process's command line; otherwise null (the image identifies the program).
        /// </summary>
        private static string GetMainAssembly(int processId)
        {
            if (!IsMono || !HasProc)
            {
                return null;
            }

            string[] arguments = File.ReadAllText("/proc/" + processId + "/cmdline").Split('\0');
            for (int i = 1; i < arguments.Length; i++)
            {
                if (arguments[i].Length > 0 && !arguments[i].StartsWith("-", StringComparison.Ordinal))
                {
                    string folder = ReadLink("/proc/" + processId + "/cwd") ?? string.Empty;
                    return Path.GetFullPath(Path.Combine(folder, arguments[i]));
                }
            }
            return string.Empty;
        }

        private static bool SamePath(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                HasProc ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadLink(string link)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(link, buffer, buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
        }

        /// <summary>
        /// The other instances asked to close; says whether they have all gone.
        /// </summary>
        public sealed class LauncherExitRequest : IDisposable
        {
            private readonly List<Process> processes;

            internal LauncherExitRequest(List<Process> processes)
            {
                this.processes = processes;
            }

            public bool TryGetCompletion(out bool exited, out string error)
            {
                try
                {
                    exited = true;
                    foreach (Process process in processes)
                    {
                        process.Refresh();
                        if (!process.HasExited)
                        {
                            exited = false;
                            break;
                        }
                    }
                    error = null;
                    return true;
                }
                catch (Exception e)
                {
                    exited = false;
                    error = "无法确认旧Launcher是否已退出：" + e.Message;
                    return false;
                }
            }

            public void Dispose()
            {
                processes.ForEach(process => process.Dispose());
            }
        }
    }
}
