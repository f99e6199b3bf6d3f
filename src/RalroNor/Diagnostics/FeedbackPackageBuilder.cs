/*
 * Gathers launcher and game logs, crash dumps, device and network snapshots, command outputs and
 * an install-folder check into a staging folder under persistentDataPath, then zips that folder.
 * Build steps the Steps coroutine by hand, so an exception from any stage ends the run and is
 * reported once through done. Steps reads Unity and launcher state on the main thread and hands
 * file work to one Task at a time, which it polls each frame through Busy. Every helper records
 * its outcome in the shared manifest as a collected, skipped, missing or failed item; summary.txt
 * and manifest.json are written last, just before zipping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.Util;
using Framework.Util;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace RalroNor.Diagnostics
{
    /// <summary>
    /// Builds the local feedback zip. Unity calls stay on the main thread; file copies, commands
    /// and zipping run on worker tasks while the coroutine yields.
    /// </summary>
    public class FeedbackPackageBuilder
    {
        // Text files over this keep only their tail; dumps over it are only listed as skipped.
        private const long MaxTextBytes = 4L << 20;
        /// <summary>
        /// 32L &lt;&lt; 20 is 33,554,432 bytes and 4L &lt;&lt; 20 is 4,194,304; the notes and
        /// messages shift them back by 20 to print 32 and 4 MB. DxDiagTimeoutMs limits both the
        /// dxdiag process and the later wait for its report.
        /// </summary>
        private const long MaxDumpBytes = 32L << 20;
        private const int DxDiagTimeoutMs = 60000;

        // Relative path, type, and whether its absence is a key missing item.
        private static readonly string[][] ResourceEntries =
        {
            new[] { "Catchfish.run", "file", "key" },
            new[] { "catalog.dat", "file", "key" },
            new[] { "check_version_md5", "file", "" },
            new[] { "installRecord", "file", "" },
            new[] { "Catchfish_Data", "directory", "key" },
        };

        /// <summary>
        /// Every staged text and the repair log are written as UTF-8 without a byte-order mark.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// manifest is created at the start of Steps, so no helper may run before that. Worker
        /// tasks write to it only while the main thread is waiting in Busy, and only one such task
        /// runs at a time.
        /// </summary>
        private DiagnosticManifest manifest;
        private Action<string> progress;
        private string stagingPath;
        private string zipPath;
        private string summaryText;

        /// <summary>
        /// This reads Application.persistentDataPath on each use, so Steps copies it into a local
        /// before handing it to a worker task.
        /// </summary>
        private static string RepairLogPath => Path.Combine(Application.persistentDataPath, "repair_log.txt");

        // Appends a timestamped line to the repair log that the next package collects.
        public static void RecordRepairAction(string stage, string detail)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + stage + "] " + detail;
            Debug.Log("[RepairAction] " + line);
            try
            {
                // The folder is created first because AppendAllText does not create missing
                // folders; a failed write only logs a warning, so the caller never sees an
                // exception.
                Directory.CreateDirectory(Application.persistentDataPath);
                File.AppendAllText(RepairLogPath, line + Environment.NewLine, Utf8);
            }
            catch (Exception e)
            {
                Debug.LogWarning("记录修复日志失败: " + e.Message);
            }
        }

        // Coroutine; calls done once, with Success false and ErrorMessage on any failure.
        public IEnumerator Build(Action<string> progress, Action<FeedbackPackageResult> done)
        {
            this.progress = progress;
            var result = new FeedbackPackageResult();
            // MoveNext runs inside try and the yield outside it, because C# allows no yield return
            // in a try block that has a catch clause. This way a throw from any stage, including
            // one rethrown by Busy, is caught.
            IEnumerator steps = Steps();
            while (true)
            {
                try
                {
                    if (!steps.MoveNext())
                    {
                        // Success is set only when Steps runs to its end.
                        result.Success = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    result.ErrorMessage = PrivacyRedactor.Redact(e.Message);
                    Debug.LogWarning("[FeedbackPackage] " + PrivacyRedactor.Redact(e.ToString()));
                    break;
                }
                yield return steps.Current;
            }
            // The paths are returned even after a failure, and are null if Steps failed before
            // setting them.
            result.ZipPath = zipPath;
            result.StagingPath = stagingPath;
            result.SummaryText = result.Success ? summaryText : null;
            Report(result.Success ? "反馈包已生成：" + Path.GetFileName(zipPath) : "反馈包生成失败");
            if (done != null) done(result);
        }

        private IEnumerator Steps()
        {
            Report("正在准备反馈包…");
            DateTime now = DateTime.Now;
            // The id is FB, a 14-digit local timestamp, an underscore and the first six hex digits
            // of a new GUID, which separates two packages made in the same second.
            string id = "FB" + now.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string data = Application.persistentDataPath;
            stagingPath = Path.Combine(data, "Feedback", id);
            zipPath = Path.Combine(data, "Feedback", "Feedback_" + id + ".zip");
            Directory.CreateDirectory(stagingPath);
            string[] args = Environment.GetCommandLineArgs();
            manifest = new DiagnosticManifest
            {
                feedbackId = id,
                packageName = Path.GetFileName(zipPath),
                packagePath = PrivacyRedactor.RedactPath(zipPath),
                stagingPath = PrivacyRedactor.RedactPath(stagingPath),
                createdLocalTime = now.ToString("yyyy-MM-dd HH:mm:ss"),
                createdUtcTime = now.ToUniversalTime().ToString("o"),
                pid = Global.agentId,
                launchVersion = Global.ReadDiagnosticLaunchVersion(),
                unityVersion = Application.unityVersion,
                operatingSystem = SystemInfo.operatingSystem,
                is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                launcherPath = args.Length > 0 ? PrivacyRedactor.RedactPath(args[0]) : null,
                launchArguments = PrivacyRedactor.Redact(Global.cmdline),
                resDownloadFile = Global.resDownloadFile,
            };
            string interfaceUrl = Global.GetInterfaceURL();
            manifest.interfaceUrl = PrivacyRedactor.Redact(interfaceUrl);
            manifest.remoteDownloadUrl = PrivacyRedactor.Redact(Global.GetRemoteDownloadURL());
            manifest.remoteUpdateUrl = PrivacyRedactor.Redact(Global.GetRemoteUpdateURL());
            manifest.notes.Add("manifest.json 与 summary.txt 是反馈包自身的说明，不计入 collectedFiles。");
            manifest.notes.Add("文本超过 " + (MaxTextBytes >> 20) + " MB 只保留末尾；dump 超过 " + (MaxDumpBytes >> 20) + " MB 只记录元数据。");
            // Each stage ends with a yield so a frame passes and the progress text can show.
            yield return null;

            Report("正在收集启动器日志与配置…");
            string bootHistory = Path.Combine(data, "boot_history.json");
            // Paths that read launcher or Unity state are resolved here on the main thread; the
            // task only gets plain strings.
            string configPath = LauncherConfigStore.ConfigPath, repairLog = RepairLogPath;
            Task task = Task.Run(() =>
            {
                Searched(data);
                CopyText("launcher_log", Path.Combine(data, "Player.log"), "launcher/Player.log");
                CopyText("launcher_log", Path.Combine(data, "Player-prev.log"), "launcher/Player-prev.log");
                CopyText("launcher_config", configPath, "launcher/" + LauncherConfigStore.FileName);
                CopyText("boot_history", bootHistory, "launcher/boot_history.json");
                CopyText("repair_log", repairLog, "launcher/repair_log.txt");
                // The failure count is read from the original boot history, not from the redacted
                // copy.
                manifest.bootFailureCount = CountBootFailures(bootHistory);
            });
            while (Busy(task)) yield return null;

            Report("正在收集游戏日志…");
            // gameDir is read from Global before the task starts, for the same reason as the paths
            // above.
            string gameDir = Global.g_PlayerPrefsFolderPath;
            task = Task.Run(() => CollectGameLogs(gameDir));
            while (Busy(task)) yield return null;

            Report("正在查找崩溃文件…");
            // ResolveInstallRoot and DumpPlaces run on the main thread because they read Global
            // and Application values; only the searching and copying run on the task.
            string installRoot = ResolveInstallRoot();
            List<string[]> places = DumpPlaces(data, gameDir, installRoot);
            task = Task.Run(() => CollectDumps(places));
            while (Busy(task)) yield return null;

            Report("正在记录设备与网络信息…");
            // Snapshots are written as they are produced, without passing through the redactor,
            // and are recorded as generated entries.
            WriteGenerated("device", "device/device.json", LauncherEnvironment.DeviceSnapshot(), "DeviceSnapshot");
            WriteGenerated("device", "device/network.json", LauncherEnvironment.NetworkSnapshot(), "NetworkSnapshot");
            yield return null;

            // RunCommands is a nested coroutine stepped here, so its yields pass out through Build
            // and its exceptions reach Build's catch.
            IEnumerator commands = RunCommands(interfaceUrl);
            while (commands.MoveNext()) yield return commands.Current;

            Report("正在检查安装目录资源…");
            DiagnosticResourceState state = BuildResourceState(installRoot);
            WriteGenerated("resource", "resource_state.json", JsonConvert.SerializeObject(state, Formatting.Indented), "DiagnosticResourceState");
            yield return null;

            Report("正在生成清单与摘要…");
            // The summary is built from the manifest as it stands now, before the size total is
            // set.
            summaryText = DiagnosticSummaryBuilder.Build(manifest, state, zipPath);
            File.WriteAllText(Path.Combine(stagingPath, "summary.txt"), summaryText, Utf8);
            // summary.txt already exists at this point and is counted in the total, while
            // manifest.json is written afterwards and is not.
            manifest.totalUncompressedBytes = Directory.GetFiles(stagingPath, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            // Manifest and resource-state values are redacted field by field; a pass over the JSON
            // text could swallow the quotes after a masked query value.
            File.WriteAllText(Path.Combine(stagingPath, "manifest.json"), JsonConvert.SerializeObject(manifest, Formatting.Indented), Utf8);
            yield return null;

            Report("正在压缩反馈包…");
            // The fields are copied to locals so the task works on fixed values.
            string staging = stagingPath, target = zipPath;
            task = Task.Run(() =>
            {
                using (var zip = new ZipFile())
                {
                    zip.AlternateEncoding = Encoding.UTF8;
                    zip.AlternateEncodingUsage = ZipOption.AsNecessary;
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    // An empty folder name puts the staging contents at the zip root; UTF-8 entry
                    // names and Zip64 are used only where a name or a size needs them. The actual
                    // write is handed to IOHelper.WriteFileAtomically with zip.Save as the writer.
                    zip.AddDirectory(staging, "");
                    IOHelper.WriteFileAtomically(target, zip.Save);
                }
            });
            while (Busy(task)) yield return null;
        }

        // True while the task runs; a fault is rethrown once it has ended.
        private static bool Busy(Task task)
        {
            if (!task.IsCompleted) return true;
            // task.Exception is an AggregateException; GetBaseException unwraps it, so
            // ErrorMessage carries the original message.
            if (task.IsFaulted) throw task.Exception.GetBaseException();
            return false;
        }

        private void Report(string text)
        {
            if (progress != null) progress(text);
        }

        // Only an install root the launcher has already chosen is read; none is picked here.
        private string ResolveInstallRoot()
        {
            // A root is used only when Global reports one; otherwise root stays null and no folder
            // is checked.
            string root = Global.ResourceRootHasValue() ? Global.GetReourceRoot() : null;
            manifest.installPath = PrivacyRedactor.RedactPath(root);
            manifest.installPathExists = root != null && Directory.Exists(root);
            // The status is one of three texts. For example, a root that is set but whose folder
            // is gone gives exists false and a Missing item with the real path.
            manifest.installPathStatus = root == null ? "安装目录尚未确定" : manifest.installPathExists ? "存在" : "安装目录不存在";
            // When there is no root, a placeholder text stands in as the path of the Missing item.
            if (!manifest.installPathExists) Missing("install", root ?? "(安装目录)", manifest.installPathStatus);
            return root;
        }

        private void CollectGameLogs(string gameDir)
        {
            Searched(gameDir);
            if (string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir))
            {
                Missing("game_log", gameDir, "游戏日志目录不存在");
                return;
            }
            // Only the top-level .log files of gameDir are taken; a missing Player.log is recorded
            // as missing, but the other logs are still copied under game/ with their own names.
            string[] logs = Directory.GetFiles(gameDir, "*.log");
            if (!logs.Any(f => Path.GetFileName(f).Equals("Player.log", StringComparison.OrdinalIgnoreCase)))
                Missing("game_log", Path.Combine(gameDir, "Player.log"), "文件不存在");
            foreach (string log in logs)
                CopyText("game_log", log, "game/" + Path.GetFileName(log));
        }

        // Folder, file pattern, and "r" to search its subfolders too.
        private static List<string[]> DumpPlaces(string data, string gameDir, string installRoot)
        {
            string temp = Path.GetTempPath();
            // Each place is a folder, a file pattern and r for a recursive search. The fixed
            // places are the data folder itself, its Crashes folder, a Crashes folder under temp
            // named by company and product, and the local-app-data CrashDumps folder limited to
            // Catchfish dumps.
            var places = new List<string[]>
            {
                new[] { data, "*.dmp", "" },
                new[] { Path.Combine(data, "Crashes"), "*.dmp", "r" },
                new[] { Path.Combine(temp, Application.companyName ?? "", Application.productName ?? "", "Crashes"), "*.dmp", "r" },
                new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"), "Catchfish*.dmp", "" },
            };
            if (!string.IsNullOrEmpty(gameDir))
            {
                var game = new DirectoryInfo(gameDir);
                places.Add(new[] { gameDir, "*.dmp", "" });
                // A gameDir ending in A/B also adds temp/A/B/Crashes, searched recursively.
                if (game.Parent != null) places.Add(new[] { Path.Combine(temp, game.Parent.Name, game.Name, "Crashes"), "*.dmp", "r" });
            }
            if (installRoot != null)
            {
                places.Add(new[] { installRoot, "*.dmp", "" });
                places.Add(new[] { Path.Combine(installRoot, "Catchfish_Data"), "*.dmp", "" });
            }
            return places;
        }

        private void CollectDumps(List<string[]> places)
        {
            // Keys are full paths compared without regard to case, so a dump reached through two
            // places (for example when gameDir and the install root are the same folder) is copied
            // once.
            var found = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] place in places)
            {
                Searched(place[0]);
                // A folder that does not exist is still listed as searched; an error while
                // searching one place is recorded as a failure, and the remaining places are still
                // searched.
                if (!Directory.Exists(place[0])) continue;
                try
                {
                    var option = place[2] == "r" ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    foreach (string file in Directory.GetFiles(place[0], place[1], option))
                        found[Path.GetFullPath(file)] = new FileInfo(file);
                }
                catch (Exception e)
                {
                    Fail("crash_dump", "搜索 " + place[0], e.Message);
                }
            }
            if (found.Count == 0) manifest.notes.Add("未找到崩溃 dump 文件。");

            int index = 0;
            // Dumps go newest first, and index counts only copied dumps. With three dumps where
            // the newest is 40 MB, that one is skipped and the next two become crash/01_ and
            // crash/02_.
            foreach (FileInfo dump in found.Values.OrderByDescending(f => f.LastWriteTimeUtc))
            {
                if (dump.Length > MaxDumpBytes)
                {
                    // An oversized dump appears only in skippedItems, with its size, time and path
                    // hash, and nothing is written to staging for it.
                    manifest.skippedItems.Add(new DiagnosticSkippedItem
                    {
                        category = "crash_dump",
                        path = PrivacyRedactor.RedactPath(dump.FullName),
                        pathHash = MD5Util.GetMD5String(dump.FullName),
                        bytes = dump.Length,
                        lastWriteTimeUtc = dump.LastWriteTimeUtc.ToString("o"),
                        reason = "dump 超过 " + (MaxDumpBytes >> 20) + " MB 上限，未打入 zip"
                    });
                    continue;
                }
                string entry = "crash/" + (++index).ToString("00") + "_" + dump.Name;
                try
                {
                    string target = Path.Combine(stagingPath, entry);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // ReadWrite and Delete sharing let the copy open a file that another process
                    // still holds open for writing or deleting.
                    using (var source = new FileStream(dump.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var output = File.Create(target))
                        source.CopyTo(output);
                    // Dumps are copied byte for byte, not through the redactor; the collected size
                    // is read from the staged copy.
                    AddCollected("crash_dump", entry, dump.FullName, dump.Length, new FileInfo(target).Length, dump.LastWriteTimeUtc, false, null);
                }
                catch (Exception e)
                {
                    Fail("crash_dump", "复制 " + dump.Name, e.Message);
                }
            }
        }

        // Copies a text file through the redactor; one over the cap keeps its tail from a line
        // break on and is marked truncated.
        private void CopyText(string category, string source, string entry)
        {
            // A missing source is recorded as a missing item, not as a failure.
            if (!File.Exists(source))
            {
                Missing(category, source, "文件不存在");
                return;
            }
            try
            {
                var info = new FileInfo(source);
                long length = info.Length;
                bool truncated = length > MaxTextBytes;
                byte[] bytes;
                using (var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A 10 MiB log seeks to 6 MiB and reads the last 4 MiB. If the file shrank
                    // after FileInfo was read, the read comes up short and Array.Resize trims the
                    // buffer to the bytes actually read.
                    stream.Seek(truncated ? length - MaxTextBytes : 0, SeekOrigin.Begin);
                    bytes = new byte[truncated ? MaxTextBytes : length];
                    int read = 0, n;
                    while (read < bytes.Length && (n = stream.Read(bytes, read, bytes.Length - read)) > 0) read += n;
                    Array.Resize(ref bytes, read);
                }
                string text = Encoding.UTF8.GetString(bytes);
                if (truncated)
                    text = "[文件过大已截断：原始 " + length + " 字节，仅保留末尾]" + Environment.NewLine + text.Substring(text.IndexOf('\n') + 1);
                // Redaction happens before writing, so the written size can differ from the bytes
                // read; originalBytes stays the full file length.
                long written = WriteEntry(entry, PrivacyRedactor.Redact(text));
                AddCollected(category, entry, source, length, written, info.LastWriteTimeUtc, truncated,
                    truncated ? "超过 " + (MaxTextBytes >> 20) + " MB，仅保留末尾" : null);
            }
            catch (Exception e)
            {
                Fail(category, "复制 " + Path.GetFileName(source), e.Message);
            }
        }

        private void WriteGenerated(string category, string entry, string text, string source)
        {
            // Here source is a label such as DeviceSnapshot, not a path, and the original and
            // collected sizes are both the written size.
            long written = WriteEntry(entry, text);
            AddCollected(category, entry, source, written, written, DateTime.UtcNow, false, "生成");
        }

        // Writes text into the staging folder and returns its size.
        private long WriteEntry(string entry, string text)
        {
            string target = Path.Combine(stagingPath, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Null text is written as an empty file.
            File.WriteAllText(target, text ?? "", Utf8);
            return new FileInfo(target).Length;
        }

        // Runs dxdiag and the network commands against the interface host side by side, each
        // with its own time limit, and records their output and failures.
        private IEnumerator RunCommands(string interfaceUrl)
        {
            Report("正在进行网络诊断并生成 DxDiag 报告…");
            string dxdiag = Path.Combine(stagingPath, "DxDiag.txt");
            // dxdiag writes its report straight into staging as DxDiag.txt, the same path that
            // WriteEntry later overwrites with the redacted text.
            var runs = new List<CommandRun> { new CommandRun("dxdiag", "dxdiag", "/t \"" + dxdiag + "\"", DxDiagTimeoutMs) };
            Uri uri;
            // Only the host part of the interface URL is used; without a valid absolute URL only
            // dxdiag runs, and the network step is listed as a failure.
            if (Uri.TryCreate(interfaceUrl ?? "", UriKind.Absolute, out uri) && uri.Host.Length > 0)
            {
                bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
                string host = uri.Host;
                // The ping flags on both platforms send 4 echoes, each waiting up to 2 seconds;
                // trace routes skip name lookup and stop after 15 hops. The limits are 15, 10 and
                // 30 seconds.
                runs.Add(new CommandRun("network", "ping", (windows ? "-n 4 -w 2000 " : "-c 4 -W 2 ") + host, 15000));
                runs.Add(new CommandRun("network", "nslookup", host, 10000));
                runs.Add(windows ? new CommandRun("network", "tracert", "-d -h 15 -w 1000 " + host, 30000)
                    : new CommandRun("network", "traceroute", "-n -m 15 -w 1 " + host, 30000));
            }
            else
            {
                Fail("network", "解析接口地址", "接口地址无效：" + interfaceUrl);
            }
            // All commands start together on pool tasks, and the stopwatch starting here bounds
            // the later wait for the dxdiag file.
            var tasks = runs.Select(r => Task.Run(() => r.Execute())).ToList();
            var watch = Stopwatch.StartNew();
            int reported = -1;
            while (tasks.Any(t => !t.IsCompleted))
            {
                int finished = tasks.Count(t => t.IsCompleted);
                // Progress is reported only when the finished count changes, for example 1/4 and
                // then 2/4.
                if (finished != reported) Report("正在进行网络诊断与 DxDiag（" + (reported = finished) + "/" + tasks.Count + "）…");
                yield return null;
            }
            CommandRun dx = runs[0];
            // dxdiag may exit before its report is written, so the file is awaited within its limit.
            while (dx.Error == null && !dx.TimedOut && !File.Exists(dxdiag) && watch.ElapsedMilliseconds < DxDiagTimeoutMs)
                yield return null;
            // Every run is recorded on the main thread after all of them have ended, including
            // dxdiag's own console output under dxdiag/.
            runs.ForEach(RecordCommand);
            // A dxdiag that could not run or timed out has already been listed as a failure by
            // RecordCommand, so no DxDiag entry is added for it.
            if (dx.Error != null || dx.TimedOut) yield break;
            if (File.Exists(dxdiag))
            {
                // originalBytes is the size of the raw report; WriteEntry then replaces that same
                // file with the redacted text.
                long original = new FileInfo(dxdiag).Length;
                long written = WriteEntry("DxDiag.txt", PrivacyRedactor.Redact(File.ReadAllText(dxdiag)));
                AddCollected("dxdiag", "DxDiag.txt", "dxdiag /t", original, written, DateTime.UtcNow, false, "生成");
            }
            else
            {
                Fail("dxdiag", "dxdiag /t", "未生成 DxDiag 报告");
            }
        }

        // Saves a command's output and records a failure when it could not run, timed out or
        // exited with a non-zero code.
        private void RecordCommand(CommandRun run)
        {
            // operation is the command line as run, for example nslookup and the host; it is
            // redacted wherever it is stored.
            string operation = run.File + " " + run.Arguments, category = run.Category;
            if (run.Error != null)
            {
                Fail(category, operation, "命令无法运行：" + run.Error);
                return;
            }
            // The entry is, for example, network/ping-output.txt, and its text starts with > and
            // the command line.
            string entry = category + "/" + run.File + "-output.txt";
            long written = WriteEntry(entry, PrivacyRedactor.Redact("> " + operation + Environment.NewLine + run.Output));
            // A timed-out run keeps its partial output, is marked truncated and is also listed as
            // a failure. A non-zero exit code adds a failure as well, even though its output is
            // collected.
            AddCollected(category, entry, operation, written, written, DateTime.UtcNow, run.TimedOut,
                run.TimedOut ? "超时已终止，输出不完整" : "退出码 " + run.ExitCode);
            if (run.TimedOut)
                Fail(category, operation, "超时（" + run.TimeoutMs / 1000 + " 秒）已终止");
            else if (run.ExitCode != 0)
                Fail(category, operation, "退出码 " + run.ExitCode);
        }

        private DiagnosticResourceState BuildResourceState(string root)
        {
            // The state copies the manifest values, which are already redacted.
            var state = new DiagnosticResourceState
            {
                installPath = manifest.installPath,
                installPathExists = manifest.installPathExists,
                remoteDownloadUrl = manifest.remoteDownloadUrl,
                remoteUpdateUrl = manifest.remoteUpdateUrl,
                interfaceUrl = manifest.interfaceUrl,
                resDownloadFile = manifest.resDownloadFile,
            };
            // Without a chosen install root there is nothing to check, so the list stays empty.
            foreach (string[] entry in root == null ? new string[0][] : ResourceEntries)
            {
                var item = new DiagnosticResourceItem { relativePath = entry[0], type = entry[1] };
                // The type in the table is only a default: the checks below overwrite it with what
                // is found on disk, so an entry listed as a file that turns out to be a folder is
                // reported as a directory.
                string full = Path.Combine(root, entry[0]);
                if (Directory.Exists(full))
                {
                    item.type = "directory";
                    item.childCount = Directory.GetFileSystemEntries(full).Length;
                    item.lastWriteTimeUtc = Directory.GetLastWriteTimeUtc(full).ToString("o");
                }
                else if (File.Exists(full))
                {
                    var info = new FileInfo(full);
                    item.type = "file";
                    item.bytes = info.Length;
                    item.lastWriteTimeUtc = info.LastWriteTimeUtc.ToString("o");
                }
                // Only the two found branches set a timestamp, so a null timestamp means the entry
                // exists as neither a folder nor a file.
                item.exists = item.lastWriteTimeUtc != null;
                if (!item.exists) item.note = "不存在";
                // Only entries marked key add a Missing item: a missing catalog.dat gets the note
                // and a Missing item, while a missing installRecord gets only the note.
                if (!item.exists && entry[2] == "key") Missing("resource", full, "关键资源不存在");
                state.items.Add(item);
            }
            return state;
        }

        private int CountBootFailures(string path)
        {
            try
            {
                // The file must hold a JSON object with a records array; a missing file, or a file
                // with no such array, gives 0 and no failure.
                var records = File.Exists(path) ? JObject.Parse(File.ReadAllText(path))["records"] as JArray : null;
                // A record counts as failed unless success is true, so an absent or null success
                // also counts: true, false and an empty record give 2.
                return records == null ? 0 : records.Count(r => !(r.Value<bool?>("success") ?? false));
            }
            catch (Exception e)
            {
                // An unreadable or malformed file is listed as a failure and counts as 0; this
                // runs on the worker task, while the main thread waits.
                Fail("boot_history", "读取启动记录", e.Message);
                return 0;
            }
        }

        private void Searched(string dir)
        {
            string shown = PrivacyRedactor.RedactPath(dir);
            // Each redacted path is kept once, in the order first seen; a null or empty redacted
            // form is not added.
            if (!string.IsNullOrEmpty(shown) && !manifest.searchedDirectories.Contains(shown)) manifest.searchedDirectories.Add(shown);
        }

        private void AddCollected(string category, string entry, string source, long original, long collected, DateTime lastWriteUtc, bool truncated, string note)
        {
            manifest.collectedFiles.Add(new DiagnosticCollectedFile
            {
                category = category,
                packagePath = entry,
                sourcePath = PrivacyRedactor.Redact(source),
                sourcePathHash = MD5Util.GetMD5String(source),
                originalBytes = original,
                collectedBytes = collected,
                lastWriteTimeUtc = lastWriteUtc.ToString("o"),
                truncated = truncated,
                note = note
            });
        }

        private void Missing(string category, string path, string reason)
        {
            manifest.missingItems.Add(new DiagnosticMissingItem { category = category, path = PrivacyRedactor.RedactPath(path), reason = reason });
        }

        private void Fail(string category, string operation, string message)
        {
            // Both the operation and the message are redacted before they are stored.
            manifest.failures.Add(new DiagnosticFailureItem { category = category, operation = PrivacyRedactor.Redact(operation), message = PrivacyRedactor.Redact(message) });
        }

        // One external command with a time limit: on timeout the process is killed and its output
        // so far kept; a command that cannot start leaves Error set.
        private sealed class CommandRun
        {
            /// <summary>
            /// Output, Error, ExitCode and TimedOut are written by the worker task and read on the
            /// main thread only after that task has completed.
            /// </summary>
            public readonly string Category, File, Arguments;
            public readonly int TimeoutMs;
            public string Output, Error;
            public int ExitCode;
            public bool TimedOut;

            public CommandRun(string category, string file, string arguments, int timeoutMs)
            {
                Category = category;
                File = file;
                Arguments = arguments;
                TimeoutMs = timeoutMs;
            }

            public void Execute()
            {
                try
                {
                    var info = new ProcessStartInfo(File, Arguments)
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                    var output = new StringBuilder();
                    int closed = 0;
                    DataReceivedEventHandler received = (sender, e) =>
                    {
                        // Each redirected stream raises one final event with null Data when it
                        // closes, so closed reaching 2 means stdout and stderr have both ended.
                        // Lines from both streams go into one buffer in arrival order, under a
                        // lock because the two handlers can run on different threads.
                        if (e.Data == null) Interlocked.Increment(ref closed);
                        else lock (output) output.AppendLine(e.Data);
                    };
                    using (Process process = new Process { StartInfo = info })
                    {
                        process.OutputDataReceived += received;
                        process.ErrorDataReceived += received;
                        process.Start();
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                        // A false result means the time limit ran out; an error from Kill, for
                        // example because the process had already exited, is ignored.
                        if (!process.WaitForExit(TimeoutMs))
                        {
                            TimedOut = true;
                            try { process.Kill(); } catch (Exception) { }
                        }
                        // Lines still in the pipes are awaited briefly; a leftover child holding
                        // them open does not stall the run.
                        SpinWait.SpinUntil(() => Volatile.Read(ref closed) == 2, 3000);
                        // -1 marks a timeout; otherwise this is the process's own exit code.
                        ExitCode = TimedOut ? -1 : process.ExitCode;
                    }
                    lock (output) Output = output.ToString();
                }
                catch (Exception e)
                {
                    // A command that cannot start, for example one that is not found, ends here
                    // with only Error set and Output left null.
                    Error = e.Message;
                }
            }
        }
    }
}
