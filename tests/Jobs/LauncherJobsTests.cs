/*
 * Drives the built launcher end to end through PlayerSession. Each test prepares a temporary HOME,
 * an install folder and the game-server data folder, then starts one or more launcher processes
 * with a channel-version argument. It steers them with console commands (click, hover, key, browse
 * input) and checks printed log lines, rendered screens, files on disk, registry text and the
 * server's request log. Expect only searches past its previous match and every wait has a timeout,
 * so each test's steps must follow the order in which the launcher prints them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ionic.Zip;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Jobs
{
    // Jobs 1-14 of the launcher scene, formal channel, run as users run them: Launcher.exe under
    // Mono with the game-server stand-in, driven from its console.
    public class LauncherJobsTests
    {
        /// <summary>
        /// Launcher argument used by most tests; its channel part 10000 is what later asserts look
        /// for in LaunchInfo lines, the registry and launch_args.txt.
        /// </summary>
        private const string Args = "10000-202501010000";
        /// <summary>
        /// Path prefix of the alert dialog's objects; tests append "btn" to confirm or "close" to
        /// dismiss, so the click hits the dialog and not a same-named control elsewhere.
        /// </summary>
        private const string Alert = "UIRoot/AutoPopAnchor/AlertPanel/";
        /// <summary>
        /// Relative download folder: combined under the server data folder by WriteData, and it
        /// appears after "GET /" in the server's request lines.
        /// </summary>
        private const string Dl = "dl.fishgame.example/download/";

        /// <summary>
        /// UTF-8 bytes, so Md5 over them matches what the catalog lists for text the launcher later
        /// writes or compares.
        /// </summary>
        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// One-file catalog; "core" is 4 bytes, which is why the CoreDownload lines expect bytes=4.
        /// </summary>
        private static readonly (string, byte[])[] Core = { ("core.txt", Bytes("core")) };

        // A saved config pointing at <root>/install, an earlier install there (its Catchfish.run:
        // the game stand-in, or a plain file that cannot run), and the usual server answers with
        // one core file; returns the install folder and the catalog text.
        private static (string install, string catalog) Installed(PlayerSession s, bool runnableGame)
        {
            string install = s.Folder("install");
            if (runnableGame)
            {
                s.PlaceGame(install);
            }
            else
            {
                // An empty, non-runnable Catchfish.run keeps the folder looking installed, but any
                // game start fails; Job10 and Job14 depend on that failed start.
                File.WriteAllBytes(Path.Combine(install, "Catchfish.run"), new byte[0]);
            }
            s.WriteConfig(install);
            // The catalog text is returned so callers can build the check_version_md5 marker from
            // it.
            return (install, s.StandardServer(Core));
        }

        [Fact]
        public void Job01_StartAsksEarlierLauncherToCloseThenInitialisesFromCommandLine()
        {
            using (var s = new PlayerSession())
            {
                // With no earlier launcher running, the first start reports that previous
                // instances have exited and that it is ready.
                LineLog first = s.Start(Args);
                first.Expect(@"\[LauncherExit\] previous_instances=exited startup=ready");
                // Taken now because PlayerId moves to the second launcher once Start is called
                // again.
                int firstPid = s.PlayerId;

                // Start gives the second launcher a fresh LineLog, so `first` keeps reading the
                // earlier launcher's own output.
                LineLog second = s.Start("10001-202502020000");
                second.Expect(@"^\[LauncherEnvironment\] \{.*""os"":");
                second.Expect(@"^\[LauncherNetwork\] \{.*""adapters"":");
                // The second launcher must ask the first to close by its PID; the trailing $ stops
                // pid 123 from matching a line naming 1234.
                second.Expect(@"\[LauncherExit\] close_requested pid=" + firstPid + "$");
                second.Expect(@"\[LauncherExit\] previous_instances=exited startup=ready");
                // WaitEnd succeeds only when the first launcher's stdout has closed, which shows
                // it really exited.
                Assert.True(first.WaitEnd(10), "the earlier launcher did not close");
                second.Expect(@"cmdline----截取>>>> 10001-202502020000$");
                // The channel and version saved by the first start win over the command line.
                second.Expect(@"\[LaunchInfo\] .*Pid=10000, Version=202501010000");
                // The registry text comes from the launcher's values.xml under this session's
                // ~/.mono, so it holds only what these two starts wrote.
                Assert.Matches(@"LieYuChannelNum""\s*type=""string"">10000<", s.RegistryText);
                Assert.Matches(@"LieYuLaunchVersion""\s*type=""string"">202501010000<", s.RegistryText);
            }
        }

        [Fact]
        public void Job01_StartIsBlockedWhileAnEarlierLauncherDoesNotClose()
        {
            using (var s = new PlayerSession())
            {
                LineLog first = s.Start(Args);
                first.Expect(@"\[LauncherExit\] previous_instances=exited startup=ready");
                int firstPid = s.PlayerId;
                // SIGSTOP freezes the first launcher: it stays alive and cannot act on the close
                // request.
                Process.Start("kill", "-STOP " + firstPid).WaitForExit();
                try
                {
                    LineLog second = s.Start(Args);
                    second.Expect(@"\[LauncherExit\] close_requested pid=" + firstPid + "$");
                    // A 45 s timeout, longer than the default, because the second launcher must
                    // first run out its own wait for the old one.
                    second.Expect(@"^\[MessageBox\] Launcher启动失败: 旧Launcher在30", 45);
                    Assert.True(second.WaitEnd(10), "the blocked launcher did not quit");
                    // A blocked launcher must quit before it reads its command line.
                    Assert.False(second.Contains("cmdline----"), "a blocked launcher read its command line");
                }
                finally
                {
                    // Done in finally so a failed assert never leaves a frozen launcher behind.
                    Process.Start("kill", "-KILL " + firstPid).WaitForExit();
                }
            }
        }

        [Fact]
        public void Job02_ThreeFailedBootsRepairTheSavedFolderThenBrokenConfigAlertLeadsToInstallPage()
        {
            using (var s = new PlayerSession())
            {
                (string install, string catalog) = Installed(s, true);
                // Differing content makes core.txt's MD5 disagree with the catalog, so only a
                // re-download can restore "core".
                File.WriteAllText(Path.Combine(install, "core.txt"), "changed");
                // Same "verified:" plus catalog-MD5 form that Job05 shows the launcher writing, so
                // the folder looks already checked against this catalog; the repair log later
                // records that this file existed before repair.
                File.WriteAllText(Path.Combine(install, "check_version_md5"), "verified:" + PlayerSession.Md5(Bytes(catalog)));
                // Two failed boots 60 s and 20 s ago both fall inside the 5-minute window; this
                // start is the third, so the log reads fails=3 and enterRepair=True.
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                File.WriteAllText(s.PersistentPath("boot_history.json"), JsonConvert.SerializeObject(new
                {
                    records = new[] { new { utcMs = now - 60000, success = false }, new { utcMs = now - 20000, success = false } },
                }));
                s.Start(Args);
                s.Expect(@"\[BootFail\] fails\(last 5 min\)=3, enterRepair=True");
                s.Expect("连续失败3次，Launcher尝试自我修复");
                // The install path is escaped for use in a regex, and the $ anchor ties the line
                // to exactly <install>/core.txt.
                s.Expect(@"\[CoreDownload\] 完成 bytes=4 local=" + Regex.Escape(install) + "/core.txt$", 15);
                s.Expect(@"\[LaunchInfo\] 游戏本体启动成功", 15);
                Assert.Equal("core", File.ReadAllText(Path.Combine(install, "core.txt")));
                Assert.Contains("[before_repair] check_version_md5=" + install + "/check_version_md5, exists=True", s.ReadPersistent("repair_log.txt"));

                // A truncated JSON document leaves the saved config unreadable, which should raise
                // the corrupt-config alert on the next start.
                File.WriteAllText(s.ConfigPath, "{\"lastGoodInstallPath\": ");
                s.Start(Args);
                string screen = s.WaitScreen(@"AlertPanel/txt: 检测到配置损坏，请重新选择安装路径$");
                // While the alert is up, the install page is not yet on screen.
                Assert.DoesNotContain("btn_install", screen);
                s.Send("click " + Alert + "btn");
                screen = s.WaitScreen(@"Install/btn_install/Label: 一键安装$");
                // Confirming the alert must close it and lead to the one-click install page.
                Assert.DoesNotContain("AlertPanel", screen);
            }
        }

        [Fact]
        public void Job03_DefaultInstallChecksTheDefaultRootAndStartsLoading()
        {
            using (var s = new PlayerSession())
            {
                // No catalog on the server: verification keeps retrying, so nothing is written to
                // the default root while the test looks on.
                s.ResourceServerAnswer();
                // updateMode 0 means no self-update prompt gets in the way of the install page.
                s.VersionAnswer(new { version = "202501010000", updateMode = 0 });
                s.Start(Args);
                s.WaitScreen("Install/btn_install/Label: 一键安装$");
                s.Send("click btn_install");
                // The start-path line begins with eight plus signs; the group captures everything
                // after "start path: ".
                string root = Regex.Match(s.Expect(@"^\+{8}start path: "), @"start path: (.*)$").Groups[1].Value;
                Assert.EndsWith("waby", root);
                // The branch depends on the host: if the default root already holds Catchfish.run
                // or has at least 40L << 30 = 42,949,672,960 bytes free, loading starts; otherwise
                // the space alert leads to the custom install page.
                if (File.Exists(Path.Combine(root, "Catchfish.run")) || new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace >= 40L << 30)
                {
                    string screen = s.WaitScreen("Formal/Loading/btn_fixed/Label: 修复$");
                    Assert.DoesNotContain("Install/btn_install", screen);
                    // The 404 in the server log shows the launcher did ask for the catalog, which
                    // was never written.
                    s.Server.Expect("GET /update.fishgame.example/update/catalog.dat -> 404");
                }
                else
                {
                    s.WaitScreen("AlertPanel/txt: 首次安装需要至少 40 GB 可用空间");
                    s.Send("click " + Alert + "btn");
                    s.WaitScreen("CustomInstall/btn_browse");
                }
            }
        }

        [Fact]
        public void Job04_CustomInstallBrowsesToAFolderAndInstallsThere()
        {
            using (var s = new PlayerSession())
            {
                s.StandardServer(Core);
                string install = s.Folder("custom");
                File.WriteAllBytes(Path.Combine(install, "Catchfish.run"), new byte[0]);
                // The launcher shows paths with backslashes, so /tmp/jobs_x/custom appears as
                // \tmp\jobs_x\custom; it is escaped for regex use.
                string shown = Regex.Escape(install.Replace('/', '\\'));
                s.Start(Args);
                s.WaitScreen("btn_custom_install");
                s.Send("click btn_custom_install");
                // The free-space label must show a number with two decimals in GB before browsing.
                string screen = s.WaitScreen(@"CustomInstall/lab_free_space: \d+\.\d\d GB$");
                Assert.Contains("CustomInstall/lab_location: ", screen);
                s.Send("click btn_browse");
                // The folder picker prints this prompt to the console; the next line sent is read
                // as the chosen folder.
                s.Expect(@"^\[选择文件夹\] 请选择安装路径");
                s.Send(install);
                s.WaitScreen("CustomInstall/lab_location: " + shown + "$");
                // Leaving the page and coming back checks that the chosen folder is kept.
                s.Send("click btn_return");
                s.WaitScreen("Install/btn_install");
                s.Send("click btn_custom_install");
                s.WaitScreen("CustomInstall/lab_location: " + shown + "$");
                s.Send("click btn_install_now");
                s.Expect(@"start path: " + shown + "$");
                s.WaitScreen("Formal/Loading/lab_percent");
                // The local path mixes forms: the backslash folder followed by "/core.txt".
                s.Expect(@"\[CoreDownload\] 完成 bytes=4 local=" + shown + "/core.txt");
                Assert.Equal("core", File.ReadAllText(Path.Combine(install, "core.txt")));
            }
        }

        [Fact]
        public void Job05_VerificationDownloadsMissingAndChangedFilesOnly()
        {
            using (var s = new PlayerSession())
            {
                // A non-runnable game file, so no game process runs and the test follows
                // verification alone.
                string install = Installed(s, false).install;
                // Replaces the one-file catalog from Installed with three files: kept.txt matches
                // on disk, data/changed.txt differs, and data/added.txt is missing.
                string catalog = s.Catalog(new[] { ("kept.txt", Bytes("same")), ("data/changed.txt", Bytes("new text")), ("data/added.txt", Bytes("added")) });
                File.WriteAllText(Path.Combine(install, "kept.txt"), "same");
                Directory.CreateDirectory(Path.Combine(install, "data"));
                File.WriteAllText(Path.Combine(install, "data", "changed.txt"), "old text");
                s.Start(Args);
                // Only the changed and the missing file count, so totalCount is 2, with no errors.
                s.Expect(@"complete check and load resource（totalCount->2>errorCount: 0");
                s.Expect("获取预下载信息结束");
                Assert.Equal("new text", File.ReadAllText(Path.Combine(install, "data", "changed.txt")));
                Assert.Equal("added", File.ReadAllText(Path.Combine(install, "data", "added.txt")));
                // Server files are stored as name_md5, so no "kept.txt_" in the request log shows
                // the matching file was never fetched.
                Assert.DoesNotContain("kept.txt_", s.Server.Text);
                // After a full check the marker holds "verified:" plus the MD5 of the catalog
                // text.
                Assert.Equal("verified:" + PlayerSession.Md5(Bytes(catalog)), File.ReadAllText(Path.Combine(install, "check_version_md5")).Trim());
                s.WaitScreen(@"Loading/lab_percent: 核心资源文件下载中\(2/2\)    100%$");
            }
        }

        [Fact]
        public void Job06_SelfUpdatePromptDownloadsAndStartsTheInstallerThenQuits()
        {
            using (var s = new PlayerSession())
            {
                string install = Installed(s, false).install;
                // A newer version with updateMode 1 should trigger the installer prompt.
                s.VersionAnswer(new { version = "202601010000", updateMode = 1 });
                // The remote file name ends with the version; its content is a shell script that
                // writes installed into installer_ran.txt beside itself.
                s.WriteData(Dl + "Norlatra3dInstaller_Update_10000.exe202601010000",
                    "#!/bin/sh\necho installed > \"$(dirname \"$0\")/installer_ran.txt\"\n");
                // A downloaded file gets no run bit here: an earlier installer with its run bit
                // stands where the new one is saved.
                string installer = Path.Combine(install, "Norlatra3dInstaller_Update_10000.exe");
                File.WriteAllText(installer, "#!/bin/sh\n");
                PlayerSession.MakeRunnable(installer);
                s.Start(Args);
                // The prompt states the installer's size in bytes before the B.
                s.WaitScreen(@"AlertPanel/txt: 检测到安装器有\d+B内容更新，下载完成后将会自动安装更新且重启程序!$");
                s.Send("click " + Alert + "btn");
                s.Expect(@"\[LauncherUpdate\] handoff=started installer_pid=\d+ remote_version=202601010000");
                // Checks the launcher process itself; its output alone may not end while children
                // hold it.
                Assert.True(s.WaitForExit(10), "the launcher did not quit");
                string ran = Path.Combine(install, "installer_ran.txt");
                // Polls for up to 50 × 100 ms = 5 s, because the installer keeps running on its
                // own after the launcher quits.
                for (int i = 0; i < 50 && !File.Exists(ran); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Equal("installed", File.ReadAllText(ran).Trim());
            }
        }

        /// <summary>
        /// Builds an in-memory zip holding one password-protected entry; ToArray reads the stream
        /// only after Save has written the whole archive.
        /// </summary>
        private static byte[] PasswordZip(string entry, byte[] content)
        {
            using (var zip = new ZipFile())
            using (var output = new MemoryStream())
            {
                // The password PreDownloadManger extracts with.
                zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                zip.AddEntry(entry, content);
                zip.Save(output);
                return output.ToArray();
            }
        }

        [Fact]
        public void Job07_PreDownloadUnzipsEarlierPackageThenResumesInBackgroundAndQuitsWhenSilent()
        {
            using (var s = new PlayerSession())
            {
                string install = Installed(s, true).install;
                // Pre-download packages and their unpacked modules live under Catchfish_Data/yoo
                // in the install folder.
                string yoo = Path.Combine(install, "Catchfish_Data", "yoo");
                const string version = "202501020000";
                // All pre-download switches are on; downloadMoudle lists modules separated by '|'.
                s.PreDownloadAnswer(new { version, isUnZip = 1, isDownLoadZip = 1, isSilentDownLoadZip = 1, downloadMoudle = "modA|modB" });
                byte[] zipA = PasswordZip("modA/bundle.bin", Bytes("bundle A"));
                // modA's zip goes on the server and, complete, into yoo as modA_<version>.zip, so
                // it can be unpacked without any download.
                File.Copy(s.WriteData(Dl + "prozip/modA_" + version + ".zip", zipA), Path.Combine(Directory.CreateDirectory(yoo).FullName, "modA_" + version + ".zip"));
                // A package from an older version, which the cleanup must delete (the log expects
                // delete=1).
                File.WriteAllText(Path.Combine(yoo, "package_202412010000.zip"), "old");
                // modB is 200,000 bytes of random data from a fixed seed (7), so reruns see the
                // same bytes.
                byte[] zipB = new byte[200000];
                new Random(7).NextBytes(zipB);
                s.WriteData(Dl + "prozip/modB_" + version + ".zip", zipB);
                // Only the first 1000 bytes are saved, under the name without .zip, so the
                // download should resume from byte 1000.
                File.WriteAllBytes(Path.Combine(yoo, "modB_" + version), zipB.Take(1000).ToArray());

                s.Start(Args);
                s.Expect("解压：modA完成!");
                Assert.Equal("bundle A", File.ReadAllText(Path.Combine(yoo, "modA", "bundle.bin")));
                s.Expect(@"\[LaunchInfo\] 游戏本体启动成功");
                s.Expect(@"^\[Window\] 已隐藏$");
                // The first of five attempts starts at 1000 of 200000 bytes.
                s.Expect($"预下载 modB 尝试 1/5，起点 1000/{zipB.Length}");
                s.Expect("预下载完成，关闭平台!");
                s.Expect(@"^\[Application\] 退出$");
                Assert.True(s.WaitForExit(10), "silent pre-download did not quit");
                // The server got a Range request from byte 1000 and answered 206 with the
                // remaining 199,000 bytes.
                s.Server.Expect($"GET /{Dl}prozip/modB_{version}.zip -> 206 bytes=1000- {zipB.Length - 1000} bytes");
                // After resuming, the local file must equal all 200,000 bytes.
                Assert.Equal(zipB, File.ReadAllBytes(Path.Combine(yoo, "modB_" + version)));
                Assert.Equal(zipA, File.ReadAllBytes(Path.Combine(yoo, "modA_" + version)));
                // On failure the message shows the whole player output.
                Assert.True(s.Player.Contains($"旧预下载包清理：版本={version}，状态=完成，删除=1，失败=0"), s.Player.Text);
                Assert.False(File.Exists(Path.Combine(yoo, "package_202412010000.zip")));
            }
        }

        [Fact]
        public void Job08_RecommendedPackageDownloadsTheLabelledBundlesBeforeStart()
        {
            using (var s = new PlayerSession())
            {
                string install = Installed(s, false).install;
                // Launch-time resources are on for module roomA (the list starts with an empty
                // entry), and only bundles tagged newroom are recommended.
                s.VersionAnswer(new { version = "202501010000", updateMode = 0, isLaunchDownloadRes = 1, moduleList = "|roomA", strLabelResNewRoom = "newroom" });
                byte[] room = Bytes("room bundle"), hall = Bytes("hall bundle");
                const string package = "update.fishgame.example/update/roomA/";
                s.WriteData(package + "roomA.version", "v1");
                // Manifest of two bundles; only the room bundle carries the newroom tag.
                s.WriteData(package + "roomA_v1.json", JsonConvert.SerializeObject(new
                {
                    bundles = new[]
                    {
                        new { name = "rooms/room_a.bundle", md5 = PlayerSession.Md5(room), size = room.Length, tags = new[] { "newroom" } },
                        new { name = "hall.bundle", md5 = PlayerSession.Md5(hall), size = hall.Length, tags = new[] { "other" } },
                    },
                }));
                s.WriteData(package + "rooms/room_a.bundle", room);
                s.WriteData(package + "hall.bundle", hall);
                s.Start(Args);
                // One bundle to download; "room bundle" is 11 bytes, so bytes=11.
                s.Expect($@"\[YooAssetInit\] module=roomA version=v1 to_download=1 bytes={room.Length}$");
                s.WaitScreen("Loading/lab_percent: 推荐资源已就绪    100%$");
                string cache = Path.Combine(install, "Catchfish_Data", "yoo", "roomA");
                Assert.Equal("room bundle", File.ReadAllText(Path.Combine(cache, "rooms", "room_a.bundle")));
                // The bundle tagged only "other" must not be downloaded.
                Assert.False(File.Exists(Path.Combine(cache, "hall.bundle")));
                s.Expect("StartGame Exce");
            }
        }

        [Fact]
        public void Job09_StartGameRunsTheClientWithEncryptedArgumentsAndRecordsAGoodBoot()
        {
            using (var s = new PlayerSession())
            {
                string install = Installed(s, true).install;
                s.Start(Args);
                // The game is run from its full path in the install folder.
                s.Expect(@"^runApp " + Regex.Escape(install) + "/Catchfish.run$");
                s.Expect(@"\[LaunchInfo\] 游戏本体启动成功", 15);
                // A launch-track report with eventReason=2 must follow the successful start.
                s.Expect(@"^\[LaunchTrack\]:.*&eventReason=2&");
                // The started game leaves launch_args.txt with one argument per line.
                string[] args = File.ReadAllLines(Path.Combine(install, "launch_args.txt"));
                // First argument: "-" followed by Args.
                Assert.Equal("-10000-202501010000", args[0]);
                // Second argument: a fixed prefix and then at least 40 base64 characters.
                Assert.Matches(@"^NEWINSTALLER-LaunchToClient==[A-Za-z0-9+/]{40,}={0,2}$", args[1]);
                // The game's side of the payload: AES-CBC under the launcher's key, the IV first.
                using (var aes = System.Security.Cryptography.Aes.Create())
                {
                    // The payload is the text after the first "==", base64-decoded.
                    byte[] key = Bytes(RalroNor.Global.AESKey), sent = Convert.FromBase64String(args[1].Substring(args[1].IndexOf("==") + 2));
                    // The key bytes are zero-padded or cut to an AES key size: 10 bytes become 16,
                    // 20 become 24, and anything over 24 becomes 32.
                    Array.Resize(ref key, key.Length <= 16 ? 16 : key.Length <= 24 ? 24 : 32);
                    (aes.Key, aes.IV) = (key, sent.Take(16).ToArray());
                    // The first 16 bytes were taken as IV, so decryption covers the rest;
                    // Aes.Create defaults to CBC with PKCS7 padding.
                    string json = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(sent, 16, sent.Length - 16));
                    Assert.Contains("\"iIsShowPhone\":1,", json);
                }
                // The registry keeps the last good install path in backslash form.
                Assert.Matches(@"LastGoodInstallPath""\s*type=""string"">" + Regex.Escape(install.Replace('/', '\\')) + "<", s.RegistryText);
                // A successful start adds a success record to the boot history.
                Assert.Contains("\"success\": true", s.ReadPersistent("boot_history.json"));
                Assert.DoesNotContain("AlertPanel", s.Show());
            }
        }

        /// <summary>
        /// The repair button must be refused while verification runs; once verification is done,
        /// repair deletes the cache and verifies again.
        /// </summary>
        [Fact]
        public void Job10_RepairIsRefusedWhileVerifyingThenDeletesTheCacheAndVerifiesAgain()
        {
            using (var s = new PlayerSession())
            {
                string install = Installed(s, false).install;
                // Without a catalog, verification keeps retrying, so repair can be tried while it
                // is still running.
                File.Delete(Path.Combine(s.Data, "update.fishgame.example/update/catalog.dat"));
                s.Start(Args);
                s.WaitScreen("Loading/btn_fixed");
                s.Send("click btn_fixed");
                s.WaitScreen("AlertPanel/txt: 当前正在资源校验中，请稍后再试$");
                s.Send("click " + Alert + "btn");
                // With the catalog in place, verification can finish; the non-runnable game then
                // fails to start and shows the failed-start alert.
                s.Catalog(Core);
                s.Expect("游戏进程未成功检测到启动", 15);
                // Verification wrote the marker that repair is expected to remove.
                Assert.True(File.Exists(Path.Combine(install, "check_version_md5")));
                s.Send("click " + Alert + "btn");
                s.Send("click btn_fixed");
                s.WaitScreen("AlertPanel/txt: 将重新校验并修复游戏文件");
                s.Send("click " + Alert + "btn");
                s.Expect("load remote catalog file path");
                // The repair log records the marker as gone after repair.
                Assert.Matches(@"after_repair.*check_version_md5, exists=False", s.ReadPersistent("repair_log.txt"));
                s.WaitScreen(@"AlertPanel/txt: 必要文件缺失，请关闭此提示后按 F11 或 Ctrl\+F10 生成反馈包");
                // Exactly two successful catalog fetches, one for each verification.
                Assert.Equal(2, Regex.Matches(s.Server.Text, "GET /update.fishgame.example/update/catalog.dat -> 200").Count);
            }
        }

        [Fact]
        public void Job11_CustomerServiceOpensTheHelpAddressAndHoverShowsTheOfficialAccount()
        {
            using (var s = new PlayerSession())
            {
                Installed(s, false);
                s.Start(Args);
                s.WaitScreen("Loading/btn_customer");
                s.Send("click btn_customer");
                // The help address must carry a six-digit userId.
                s.Expect(@"^\[Application\] 打开网址: https://helpdesk\.example/im_client/\?web_plugin_id=YOUR_PLUGIN_ID&userId=\d{6}$");
                s.Send("hover btn_official_account on");
                s.WaitScreen("Loading/official_texture/Label: 微信扫码关注官方公众号$");
                s.Send("hover btn_official_account off");
                Assert.DoesNotContain("official_texture", s.Show());
            }
        }

        [Fact]
        public void Job12_MinimiseAndCloseAfterConfirmation()
        {
            using (var s = new PlayerSession())
            {
                s.Start(Args);
                s.WaitScreen("Install/btn_install");
                s.Send("click btn_minimize");
                s.Expect(@"^\[Window\] 已最小化$");
                s.Send("click btn_close");
                s.WaitScreen("AlertPanel/txt: 您确定要退出吗？$");
                // "close" dismisses the confirmation without quitting.
                s.Send("click " + Alert + "close");
                Assert.DoesNotContain("AlertPanel", s.Show());
                s.Send("click btn_close");
                s.WaitScreen("AlertPanel/txt: 您确定要退出吗？$");
                // "btn" confirms, and the launcher must report that it is exiting and then end.
                s.Send("click " + Alert + "btn");
                s.Expect(@"^\[Application\] 退出$");
                Assert.True(s.WaitForExit(10), "the launcher did not quit");
            }
        }

        [Fact]
        public void Job13_F11BuildsTheFeedbackZipAndCopiesTheSummary()
        {
            using (var s = new PlayerSession())
            {
                s.Start(Args);
                s.WaitScreen("Install/btn_install");
                s.Send("key F11");
                s.WaitScreen("AlertPanel/txt: 将收集日志、崩溃、设备及网络信息。");
                s.Send("click " + Alert + "btn");
                // Up to 90 s, because collecting logs and device and network details takes a
                // while.
                string clipboard = s.Expect(@"^\[剪贴板\] ", 90);
                string id = s.Expect("^反馈包编号: ");
                s.WaitScreen("AlertPanel/txt: 反馈包已生成，摘要已复制。");
                // Single() also asserts that exactly one feedback zip was made.
                string zipPath = Directory.GetFiles(Path.Combine(s.PersistentDataPath, "Feedback"), "Feedback_*.zip").Single();
                using (ZipFile zip = ZipFile.Read(zipPath))
                {
                    Assert.Contains(zip.EntryFileNames, n => n == "manifest.json");
                    Assert.Contains(zip.EntryFileNames, n => n == "resource_state.json");
                    Assert.Contains(zip.EntryFileNames, n => n == "launcher/Player.log");
                    using (var reader = new StreamReader(zip["summary.txt"].OpenReader(), Encoding.UTF8))
                    {
                        string[] summary = reader.ReadToEnd().Split('\n');
                        // The summary's first line is the copied clipboard text without its
                        // console prefix.
                        Assert.Equal(summary[0], clipboard.Substring("[剪贴板] ".Length));
                        // The fifth summary line equals the whole feedback-number line that was
                        // printed.
                        Assert.Equal(summary[4], id);
                    }
                }

                // The install after it takes the resource folder the server names, here B.
                s.StandardServer(Core, update: PlayerSession.FormalUpdate + "B");
                // Overrides the folder A answer that StandardServer just wrote, so the resource
                // folder answer names B.
                s.WriteData(PlayerSession.FormalInterface + "/data/getResDownloadServer.do", "B");
                s.Send("click " + Alert + "btn");
                s.Send("click btn_custom_install");
                s.Send("click btn_browse");
                // The folder path answers the folder picker opened by btn_browse.
                s.Send(s.Folder("install"));
                s.Send("click btn_install_now");
                // The catalog URL must use the B update folder.
                s.Expect("^load remote catalog file path ->https://update.fishgame.example/updateB/catalog.dat", 30);
            }
        }

        [Fact]
        public void Job14_LaunchTrackingReportsLaunchProgressAndFailedStart()
        {
            using (var s = new PlayerSession())
            {
                // A non-runnable game, so the start fails and the report closes with the failure
                // reason.
                Installed(s, false);
                // The report endpoint must answer, so reports succeed and nothing logs upload
                // failed.
                s.WriteData("interface.fishgame.example/version/reportLaunch.do", "ok");
                s.Start(Args);
                s.WaitScreen("AlertPanel/txt: 游戏进程未成功检测到启动");
                // The eventReason digit of every launch-track line, in output order.
                string[] reasons = Regex.Matches(s.Player.Text, @"^\[LaunchTrack\]:.*&eventReason=(\d)&", RegexOptions.Multiline)
                    .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                Assert.Equal("0", reasons.First());
                Assert.Equal("3", reasons.Last());
                // Launch opens with reason 0, ends with reason 3, and sends between 3 and 30
                // progress reports of reason 1.
                Assert.InRange(reasons.Count(r => r == "1"), 3, 30);
                // Server.Expect moves forward on each call, so every report needs its own 200 line
                // in the server log.
                for (int i = 1; i <= reasons.Length; i++)
                {
                    s.Server.Expect("GET /interface.fishgame.example/version/reportLaunch.do -> 200");
                }
                Assert.DoesNotContain("upload failed", s.Player.Text);
            }
        }
    }
}
