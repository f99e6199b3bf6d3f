// Harness ready.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Xunit.Sdk;

namespace Tests.Jobs
{
    // Lines a child process prints; Expect waits for the next line (after the last match) that
    // matches a pattern.
    public sealed class LineLog
    {
        /// <summary>
        /// Guarded by locking the list itself, which is also the Monitor object that WaitFor and
        /// WaitEnd wait on.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Index just past the last line Expect matched; only Expect moves it.
        /// </summary>
        private int cursor;
        /// <summary>
        /// Set once the process's output stream ends; after that no more lines will come.
        /// </summary>
        private bool closed;

        public string Name { get; }

        public LineLog(string name)
        {
            Name = name;
        }

        public int Count
        {
            // Reader threads add lines at any moment, so every read takes the lock.
            get { lock (lines) { return lines.Count; } }
        }

        public string Text
        {
            get { lock (lines) { return string.Join("\n", lines); } }
        }

        public bool Contains(string pattern)
        {
            lock (lines)
            {
                // Searches every line, whatever the position of Expect.
                return lines.Any(l => Regex.IsMatch(l, pattern));
            }
        }

        public void Add(string line)
        {
            lock (lines)
            {
                // Process output events deliver null Data at end of stream; it marks the log
                // closed and is not stored as a line.
                if (line == null)
                {
                    closed = true;
                }
                else
                {
                    lines.Add(line);
                }
                // Wakes every waiter so each one checks the new line or the closed state.
                Monitor.PulseAll(lines);
            }
        }

        public string Expect(string pattern, double seconds = 10)
        {
            lock (lines)
            {
                int index = WaitFor(new Regex(pattern), cursor, seconds, pattern);
                cursor = index + 1;
                return lines[index];
            }
        }

        // Index of the first line at or after from matching regex (and accepted by extra).
        public int WaitFor(Regex regex, int from, double seconds, string what, Func<int, bool> extra = null)
        {
            // A fixed deadline, so repeated waits never extend the total time.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                for (int i = from; ; i++)
                {
                    // Waits only once every buffered line has been checked, so lines that arrived
                    // before the output ended are still searched.
                    while (i >= lines.Count)
                    {
                        TimeSpan left = end - DateTime.UtcNow;
                        // Fails when the deadline has passed or the output has ended with nothing
                        // left to check; the message dumps all output.
                        if (left <= TimeSpan.Zero || closed)
                        {
                            throw new XunitException($"{Name}: no line matching /{what}/ within {seconds}s{(closed ? " (output ended)" : "")}. Output:\n{string.Join("\n", lines)}");
                        }
                        // Monitor.Wait releases the lock until Add pulses or the time runs out,
                        // then takes it back.
                        Monitor.Wait(lines, left);
                    }
                    // extra receives the line's index, so callers can also test its neighbours.
                    if (regex.IsMatch(lines[i]) && (extra == null || extra(i)))
                    {
                        return i;
                    }
                }
            }
        }

        // Waits until the process's output has ended (it exited); false on timeout.
        public bool WaitEnd(double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                while (!closed)
                {
                    // The remaining time is worked out again after each wake-up, because a pulse
                    // may come before the deadline.
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(lines, left);
                }
                return true;
            }
        }

        public string this[int index]
        {
            get { lock (lines) { return lines[index]; } }
        }
    }

    // One run of the player as users run it: a temporary HOME, a game-server data folder served by
    // GameServer.exe on a free port, and Launcher.exe under Mono with console commands on stdin.
    public sealed class PlayerSession : IDisposable
    {
        /// <summary>
        /// A screen line begins with a path without spaces followed by ": ", or with four spaces.
        /// </summary>
        private static readonly Regex ScreenLine = new Regex(@"^(\S+: |    )");
        /// <summary>
        /// Every player started, so Dispose can kill each one.
        /// </summary>
        private readonly List<Process> players = new List<Process>();
        /// <summary>
        /// The player started last; Send, Expect, WaitForExit and PlayerId all refer to it.
        /// </summary>
        private Process player;
        private Process server;
        private StreamWriter input;
        /// <summary>
        /// Path of the compiled game, built once per session by PlaceGame.
        /// </summary>
        private string gameBinary;

        /// <summary>
        /// Unique per session via a GUID, so sessions never share files.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "jobs_" + Guid.NewGuid().ToString("N"));
        public string Home => Path.Combine(Root, "home");
        public string Data => Path.Combine(Root, "data");
        /// <summary>
        /// 0 until StartServer picks a port; Spawn passes it to every process.
        /// </summary>
        public int Port { get; private set; }
        // Output of the player started last.
        public LineLog Player { get; private set; } = new LineLog("player");
        public LineLog Server { get; } = new LineLog("server");

        // ~/.config/unity3d/<company>/<product>, as the player sets them.
        public string PersistentDataPath => Path.Combine(Home, ".config", "unity3d", "ExampleCompany", "猎鱼达人3DLauncher");
        public string ConfigPath => PersistentPath("launcher_config.json");

        /// <summary>
        /// Home and Data must exist before any file is written or any process starts.
        /// </summary>
        public PlayerSession()
        {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Data);
        }

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "Game", "catchfish.c")))
                {
                    // TrimEnd('/') makes GetDirectoryName of "/a/b/" give "/a" and not "/a/b";
                    // above the filesystem root it returns null, which ends the loop.
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                }
                return dir ?? throw new XunitException("repository root not found above " + AppDomain.CurrentDomain.BaseDirectory);
            }
        }

        public static string LauncherExe => Path.Combine(RepoRoot, "example", "bin", "Debug", "net48", "Launcher.exe");
        public static string GameServerExe
        {
            get
            {
                string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameServer.exe");
                // Uses a GameServer.exe next to the test binaries if there is one, or else the one
                // built in the repository.
                return File.Exists(beside) ? beside : Path.Combine(RepoRoot, "stubs/GameServer/bin/Debug/net48", "GameServer.exe");
            }
        }

        // ---- game-server data folder ----

        public string WriteData(string hostPath, byte[] content)
        {
            // hostPath is host plus path, the same text the server log shows after "GET /".
            string path = Path.Combine(Data, hostPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        public string WriteData(string hostPath, string text) => WriteData(hostPath, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// A string passes through unchanged, so tests can send raw text; any other object is
        /// serialized.
        /// </summary>
        private static string Json(object answer) => answer as string ?? JsonConvert.SerializeObject(answer);

        // The formal channel's interface host and core update folder.
        public const string FormalInterface = "interface.fishgame.example", FormalUpdate = "update.fishgame.example/update";

        // The version-control answer (AppUpdate's ResponseInfo), a string or an object serialized to JSON.
        public void VersionAnswer(object answer, string host = FormalInterface) => WriteData(host + "/version/getControlLaunchVersion.do", Json(answer));

        // Resource folder A.
        public void ResourceServerAnswer(string host = FormalInterface) => WriteData(host + "/data/getResDownloadServer.do", "A");

        // The pre-download answer (PreDownloadManger's ResponseInfo).
        public void PreDownloadAnswer(object answer, string host = FormalInterface) => WriteData(host + "/version/getProDownloadVersion.do", Json(answer));

        public static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Lower-case hex, 32 characters.
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        // The core catalog "name|md5|size" and each file at <update>/<name>_<md5>; returns the catalog text.
        public string Catalog((string name, byte[] content)[] files, string update = FormalUpdate)
        {
            // One line per file, "name|md5|size\n", for example core.txt|<md5>|4, and every line
            // ends in a newline.
            var text = new StringBuilder();
            foreach ((string name, byte[] content) in files)
            {
                string md5 = Md5(content);
                text.Append(name).Append('|').Append(md5).Append('|').Append(content.Length).Append('\n');
                // Each file is stored at <update>/<name>_<md5>.
                WriteData(update + "/" + name + "_" + md5, content);
            }
            WriteData(update + "/catalog.dat", text.ToString());
            return text.ToString();
        }

        // The usual answers of a launch with nothing to update: resource folder A, no new version,
        // the given catalog files, no pre-download; returns the catalog text.
        public string StandardServer((string name, byte[] content)[] files, string host = FormalInterface, string update = FormalUpdate)
        {
            // Overwrites any earlier answers for this host, so calling it again resets them.
            ResourceServerAnswer(host);
            VersionAnswer(new { version = "202501010000", updateMode = 0, isLaunchDownloadRes = 0 }, host);
            PreDownloadAnswer(new { version = "1", isUnZip = 0, isDownLoadZip = 0, isSilentDownLoadZip = 0, downloadMoudle = "" }, host);
            return Catalog(files, update);
        }

        // ---- processes ----

        private void StartServer()
        {
            // Only one server runs per session; later starts reuse it.
            if (server != null)
            {
                return;
            }
            // Port 0 lets the OS pick a free loopback port, which is noted before the listener
            // stops.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = Spawn(GameServerExe, $"\"{Data}\" {Port}", Server, false);
            // Blocks until the server prints that it is serving, for up to 15 s.
            Server.Expect("GameServer serving", 15);
        }

        // Starts a player (and the server first, if not yet running) with launcher arguments.
        // Player then holds its output; a player started earlier keeps running until it exits.
        public LineLog Start(params string[] args)
        {
            StartServer();
            // Arguments holding a space are quoted before joining.
            string line = string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
            // The first Start keeps the LineLog made at construction; later starts make a new one,
            // so a caller holding an earlier log still reads that player.
            if (player != null)
            {
                Player = new LineLog("player" + (players.Count + 1));
            }
            player = Spawn(PlayerCopy(), line, Player, true);
            players.Add(player);
            // Without a BOM, the first command is sent with no extra bytes before it; AutoFlush
            // sends each command at once, ending with "\n".
            input = new StreamWriter(player.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            return Player;
        }

        // The player's output folder copied under the temporary root: the launcher's start-up
        // handshake closes every other launcher started from the same path.
        private string PlayerCopy()
        {
            string built = Path.GetDirectoryName(LauncherExe), copy = Path.Combine(Root, "player");
            // Copied once per session, so every player in the session runs from the same path,
            // which Job01's close handshake depends on.
            if (!Directory.Exists(copy))
            {
                foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
                {
                    // The same relative path under the copy.
                    string target = copy + file.Substring(built.Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
            }
            return Path.Combine(copy, "Launcher.exe");
        }

        private Process Spawn(string exe, string args, LineLog log, bool withInput)
        {
            // Runs under mono, with the exe path quoted.
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = withInput,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            // HOME makes the launcher's persistent data and registry land under this session's
            // root.
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Set to the local server's URL.
            info.EnvironmentVariables["UNITY_STANDIN_WEB"] = "http://127.0.0.1:" + Port;
            var process = new Process { StartInfo = info };
            // Stdout's final null reaches Add and closes the log.
            process.OutputDataReceived += (s, e) => log.Add(e.Data);
            process.ErrorDataReceived += (s, e) =>
            {
                // Stderr's null is skipped, so only the end of stdout closes the log; stderr lines
                // are marked with a prefix.
                if (e.Data != null)
                {
                    log.Add("[stderr] " + e.Data);
                }
            };
            process.Start();
            // Asynchronous reading can begin only after the process has started.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public void Send(string command) => input.WriteLine(command);

        public string Expect(string pattern, double seconds = 10) => Player.Expect(pattern, seconds);

        // Sends "show" and returns the screen it prints ("path: text" lines). Expect's position is kept.
        public string Show()
        {
            // Lines printed from here on belong to the answer to show.
            int from = Player.Count;
            Send("show");
            // The screen ends at the first empty line that is either the first new line (an empty
            // screen) or follows a screen line, so stray blank lines printed before it are passed
            // over.
            int end = Player.WaitFor(new Regex("^$"), from, 10, "end of show",
                i => i == from || ScreenLine.IsMatch(Player[i - 1]));
            int start = end;
            // Walks back over screen lines: if lines from..from+2 are screen lines and from+3 is
            // empty, the screen is those three lines.
            while (start > from && ScreenLine.IsMatch(Player[start - 1]))
            {
                start--;
            }
            var screen = new StringBuilder();
            for (int i = start; i < end; i++)
            {
                screen.Append(Player[i]).Append('\n');
            }
            return screen.ToString();
        }

        // Shows the screen until a line matches (multi-line regex); returns that screen.
        public string WaitScreen(string pattern, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            string screen;
            // Multiline, so ^ and $ match at each line of the screen.
            while (!Regex.IsMatch(screen = Show(), pattern, RegexOptions.Multiline))
            {
                if (DateTime.UtcNow > end)
                {
                    throw new XunitException($"screen never matched /{pattern}/ within {seconds}s. Last screen:\n{screen}\nOutput:\n{Player.Text}");
                }
                // Waits 100 ms between shows.
                Thread.Sleep(100);
            }
            return screen;
        }

        // Waits for the player started last to exit (its output may stay open in a game it started).
        public bool WaitForExit(double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // Uses HasExited and not the end of output, because a game the player started may keep
            // its stdout open.
            while (!player.HasExited)
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public int PlayerId => player.Id;

        // ---- files ----

        public string PersistentPath(string relative) => Path.Combine(PersistentDataPath, relative);

        public string ReadPersistent(string relative) => File.ReadAllText(PersistentPath(relative));

        public LauncherConfig ReadConfig() => JsonConvert.DeserializeObject<LauncherConfig>(File.ReadAllText(ConfigPath));

        // Saves launcher_config.json as the launcher keeps it, pointing at an install folder.
        public void WriteConfig(string installPath)
        {
            Directory.CreateDirectory(PersistentDataPath);
            // Each write gets a fresh random installId.
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(new LauncherConfig { lastGoodInstallPath = installPath, installId = Guid.NewGuid().ToString("N") }));
        }

        // The player's registry (MyPlayerPrefs' first store): every values.xml under ~/.mono.
        public string RegistryText
        {
            get
            {
                // An empty string when the player has not saved anything yet.
                string registry = Path.Combine(Home, ".mono", "registry");
                return Directory.Exists(registry)
                    ? string.Concat(Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories).Select(File.ReadAllText))
                    : "";
            }
        }

        // A folder under the temporary root.
        public string Folder(string name)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        // Places the game client stand-in (built with cc on first use, with its run bit) as
        // <folder>/Catchfish.run.
        public string PlaceGame(string folder)
        {
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, "Catchfish.run");
            // Compiled with cc -O2 on first use only; later calls copy the same binary.
            if (gameBinary == null)
            {
                gameBinary = Path.Combine(Folder("game-build"), "Catchfish.run");
                Run("cc", $"-O2 -o \"{gameBinary}\" \"{Path.Combine(RepoRoot, "stubs", "Game", "catchfish.c")}\"");
            }
            // Overwrites any file already there.
            File.Copy(gameBinary, target, true);
            MakeRunnable(target);
            return target;
        }

        /// <summary>
        /// chmod 755 sets the run bit.
        /// </summary>
        public static void MakeRunnable(string path) => Run("chmod", $"755 \"{path}\"");

        private static void Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Stderr is read to the end before waiting, then a non-zero exit throws with that
                // text.
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new XunitException($"{file} {args} failed: {error}");
                }
            }
        }

        // Processes started with this session's HOME: the games its players started, wherever the
        // game file lies.
        private int[] ProcessesWithHome()
        {
            var found = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (int.TryParse(Path.GetFileName(dir), out int pid)
                        && ("\0" + File.ReadAllText(Path.Combine(dir, "environ"))).Contains("\0HOME=" + Home + "\0"))
                    {
                        found.Add(pid);
                    }
                }
                catch (Exception)
                {
                }
            }
            return found.ToArray();
        }

        public void Dispose()
        {
            // Players go first, then every process still running with this HOME (such as games the
            // players started), then the server, and finally the temporary root.
            players.ForEach(Kill);
            foreach (int pid in ProcessesWithHome())
            {
                try
                {
                    Process.GetProcessById(pid).Kill();
                }
                catch (Exception)
                {
                }
            }
            Kill(server);
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        private static void Kill(Process process)
        {
            if (process == null)
            {
                return;
            }
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    // Waits up to 5 s for the killed process to end.
                    process.WaitForExit(5000);
                }
            }
            catch (Exception)
            {
            }
            // Disposed even if killing failed or the process had already exited.
            process.Dispose();
        }
    }
}
