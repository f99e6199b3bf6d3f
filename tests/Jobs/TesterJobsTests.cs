/*
 * Drives the launcher as a separate process through PlayerSession by sending clicks, key presses
 * and typed text, then checks its screen dump, log lines, written files and the local test
 * server's request log. Each test opens a fresh session in a using block, so its process and
 * folders are disposed when the test ends. Most tests call the helpers in a fixed order: Open
 * supplies the command line, ChooseLine sets a line on the line page, and ChooseBase sets a
 * resource base folder, all before btn_sure can start a launch. WriteData places the manifests,
 * packages and build records that the launcher fetches from the test server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Jobs
{
    // Jobs 15-22: the tester's screen (Launcher.exe 10000-202501010000-ChannelTest) and the login
    // scene, run as users run them.
    public class TesterJobsTests
    {
        /// <summary>
        /// Launch arguments shared by every test; their values reappear at the start of the game
        /// command line checked in Jobs 16 and 20.
        /// </summary>
        private const string TestArgs = "10000-202501010000-ChannelTest";
        /// <summary>
        /// Prefix for line resource paths; tests append environment and update folder names to it
        /// and match server log lines against it.
        /// </summary>
        private const string LineHost = "updatetest.lobbygame.example/";
        /// <summary>
        /// Folder that the self-update manifest and package are served from.
        /// </summary>
        private const string SelfUpdateRoot = "updatetest.example/extraspare/download/";
        /// <summary>
        /// Path that the build records JSON is served from; Job 17 rewrites it to change what a
        /// refresh shows.
        /// </summary>
        private const string BuildRecords = "203.0.113.10_8000/records/all";

        private static void Open(PlayerSession s)
        {
            s.Start(TestArgs);
            // Waits for the log line written once the command line has been parsed, so the clicks
            // that follow reach a ready screen.
            s.Expect("^cmdline----截取", 30);
        }

        private static void ChooseLine(PlayerSession s, string environment, int line)
        {
            // Opens the line page, picks the environment and the line, then closes it with the
            // done action; the folder and launch steps that follow depend on a line being set.
            s.Send("click SelectChannel");
            s.Send("click env:" + environment);
            s.Send("click line:" + line);
            s.Send("click action:done");
        }

        // Picks the test resource base folder through the line page's folder dialog.
        private static string ChooseBase(PlayerSession s, string name)
        {
            // Gets the session path for the name; ChangeDirectory opens the folder dialog and the
            // path is typed into it.
            string folder = s.Folder(name);
            s.Send("click ChangeDirectory");
            s.Send(folder);
            // The folder is escaped because paths contain regex characters such as dots or
            // backslashes, and the trailing space stops a longer path with the same prefix from
            // matching.
            s.Expect(@"\[TestSharedYoo\] base_remembered base=" + Regex.Escape(folder) + " ");
            return folder;
        }

        // The test launcher's update manifest and its package.
        private static void SelfUpdate(PlayerSession s, string version, byte[] package)
        {
            string sha256;
            using (SHA256 hash = SHA256.Create())
            {
                // Hex digest without dashes; for example, the bytes 0A 1B become "0A1B". It is
                // written to the manifest for the launcher to check the package against.
                sha256 = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "");
            }
            // The package name carries the version as a suffix, so each version is served at its
            // own path.
            string packageFile = "Lydr3dInstaller_Update_10000.exe" + version;
            // Writes the manifest the launcher reads; size and sha256 come from the same bytes
            // that are written as the package next.
            s.WriteData(SelfUpdateRoot + "launcher_update_10000.json", JsonConvert.SerializeObject(new
            {
                schemaVersion = 1, channel = "10000", version, packageFile, size = package.Length, sha256,
            }));
            s.WriteData(SelfUpdateRoot + packageFile, package);
        }

        /// <summary>
        /// Reads the arguments file the game writes in the line folder; its first line holds the
        /// command line the tests compare.
        /// </summary>
        private static string[] LaunchArgs(string folder) => File.ReadAllLines(Path.Combine(folder, "launch_args.txt"));

        [Fact]
        public void Job15_LineChoiceFollowsTheReleaseLinesFileAndGlobal()
        {
            using (var s = new PlayerSession())
            {
                Open(s);
                // With no choice made yet, the line page shows release channel 0 selected and the
                // test environments and lines unselected.
                s.Send("click SelectChannel");
                string screen = s.Show();
                Assert.Contains("node_select/channel:0: [x] √ 正式", screen);
                Assert.Contains("node_select/env:itest2: [ ] 接口：ITest 2【接口3】", screen);
                Assert.Contains("node_select/env:itest3: [ ] 接口：ITest 3【接口4】", screen);
                Assert.Contains("node_select/line:9: [ ] 客户端线 9", screen);

                // Choosing an environment and a line clears the channel mark and updates the
                // label; option line:4 does not exist for this environment.
                s.Send("click env:itest3");
                s.Send("click line:3");
                screen = s.Show();
                Assert.Contains("lab_channel: ITest 3【接口4】 / 客户端线3", screen);
                Assert.Contains("env:itest3: [x] √ 接口：ITest 3【接口4】", screen);
                Assert.Contains("line:3: [x] √ 客户端线 3", screen);
                Assert.Contains("channel:0: [ ] 正式", screen);
                Assert.DoesNotContain("line:4", screen);

                // Escape closes the line page and keeps the choice, and the confirm button label
                // shows again.
                s.Send("key Escape");
                screen = s.Show();
                Assert.DoesNotContain("node_select", screen);
                Assert.Contains("btn_sure/Label: 确认进入", screen);

                s.Send("click SelectChannel");
                // Picking channel 3 closes the page at once and hides the test folder panel.
                s.Send("click channel:3");
                screen = s.Show();
                Assert.Contains("lab_channel: 定向", screen);
                Assert.DoesNotContain("node_select", screen);
                Assert.DoesNotContain("TestInstallDirectory", screen);

                // Entering on this channel sends the launch report request, and custom install
                // then shows a location ending in waby_direct.
                s.Send("click btn_sure");
                s.Expect(@"^\[LaunchTrack\]:http://idxcz\.fishgame\.example/version/reportLaunch\.do");
                s.Send("click btn_custom_install");
                s.WaitScreen("/CustomInstall/lab_location: .*waby_direct$", 15);
            }
        }

        [Fact]
        public void Job16_TestServerChoicesReachTheGameCommandLine()
        {
            using (var s = new PlayerSession())
            {
                const string local = "localhost_8080/lydr";
                // Serves one data file, with a local interface path and the itest line's update
                // folder.
                s.StandardServer(new[] { ("data/core.bytes", Encoding.UTF8.GetBytes("core")) }, local, LineHost + "itest/updateC");
                Open(s);
                ChooseLine(s, "itest", 1);
                string lineRoot = ChooseBase(s, "base") + "_debug";
                s.PlaceGame(lineRoot);

                // tog_server is clicked and then typed into but ends unchecked, and clicking A
                // then B leaves only B checked, as does low then high; the command line below
                // shows which flags remain.
                s.Send("click tog_server");
                s.Send("type Input_SpecifiedServerIp 10.1.2.3");
                s.Send("type Input_SpecifiedServerPort 7001");
                s.Send("click tog_testGameServer");
                s.Send("click tog_testGameServerB");
                s.Send("click tog_local");
                s.Send("click tog_SelectDownload");
                s.Send("click tog_A");
                s.Send("type tog_SelectDownload/Input C");
                s.Send("click tog_testSelectGameServer");
                s.Send("click tog_GameServerLow");
                s.Send("click tog_GameServerHigh");
                s.Send("type Input_CustomGameServer 1.2.3");
                string screen = s.Show();
                Assert.Contains("tog_server: [ ] 指定服务器", screen);
                Assert.Contains("tog_testGameServer: [ ] 测试游戏服A", screen);
                Assert.Contains("tog_testGameServerB: [x] 测试游戏服B", screen);
                Assert.Contains("tog_GameServerLow: [ ] 低版本", screen);
                Assert.Contains("tog_GameServerHigh: [x] 高版本", screen);

                s.Send("click btn_sure");
                s.Expect(@"^\[LaunchInfo\] 游戏本体启动成功", 40);
                // Each checked option appends a flag in a fixed order, ending with "+"; the typed
                // server IP and port add nothing.
                Assert.Equal("-10000-202501010000-LYDR_INTERFACE_ENV=itest-LYDR_CLIENT_LINE=1-DEBUG=TRUE"
                    + "-IsTestBServer-IsTestForceGameServer-IsTestGameServerHighVersion-TestGameServerVersion=1.2.3+", LaunchArgs(lineRoot)[0]);
                // The server log proves the download server was requested on the local interface
                // path and the catalog on the update folder.
                Assert.True(s.Server.Contains("^GET /" + local + "/data/getResDownloadServer.do -> 200"));
                Assert.True(s.Server.Contains("^GET /" + LineHost + "itest/updateC/catalog.dat -> 200"));
                Assert.Equal("core", File.ReadAllText(Path.Combine(lineRoot, "data", "core.bytes")));
            }
        }

        [Fact]
        public void Job17_BuildRecordsShowTheChosenLineAndRefresh()
        {
            using (var s = new PlayerSession())
            {
                // Builds a records response with one record whose fields are the table columns the
                // launcher reads; only the last build result changes between calls.
                string Records(string result) => JsonConvert.SerializeObject(new
                {
                    count = 1,
                    records = new[]
                    {
                        new
                        {
                            fields = new Dictionary<string, string>
                            {
                                ["接口服务器"] = "itest（测试）", ["客户端线路"] = "2", ["分支名"] = "[release/2.1](http://git.example/b)",
                                ["前端管理者（修改前询问）"] = "张三", ["上次打包结果"] = result, ["最后打包时间"] = "2025-01-02T03:04:05Z",
                                ["上次实际打包机"] = "mac-01", ["Jenkins 打包链接"] = "[构建](http://jenkins.example/job/42)",
                            },
                        },
                    },
                });
                // Written before Open so the fetch made at start finds one record.
                s.WriteData(BuildRecords, Records("成功"));
                Open(s);
                s.Expect(@"\[TestLineBuildInfo\] 已更新 1 条");
                s.Send("click SelectChannel");
                s.Send("click env:itest");
                s.Send("click line:2");
                string screen = s.Show();
                Assert.Contains("BuildTitle: ITest【接口1】 / 客户端线 2", screen);
                // The build time given in UTC is shown eight hours later as Beijing time, so
                // 03:04:05Z becomes 11:04:05, and the link markup in the branch field is reduced
                // to its text.
                Assert.Contains("BuildDetails: 分支：release/2.1\n    负责人：张三    上次打包：成功\n    打包时间：2025-01-02 11:04:05（北京时间）\n    打包机：mac-01", screen);
                // The open-build action logs the link target taken from the record's markdown
                // link.
                s.Send("click action:open-build");
                s.Expect(@"^\[Application\] 打开网址: http://jenkins\.example/job/42$");

                s.WriteData(BuildRecords, Records("失败"));
                // A refresh fetches the records again; a failed result adds a note that older
                // builds may still be usable.
                s.Send("click action:refresh-build");
                s.Expect(@"\[TestLineBuildInfo\] 已更新 1 条");
                Assert.Contains("上次打包：失败\n    打包时间：2025-01-02 11:04:05（北京时间）\n    打包机：mac-01\n    可能仍有历史可用版本", s.Show());
            }
        }

        [Fact]
        public void Job18_TestResourceFolderIsChosenOnTheLinePageAndCheckedBeforeEntering()
        {
            using (var s = new PlayerSession())
            {
                Open(s);
                ChooseLine(s, "itest", 1);
                // Entering on a test line before a base folder is set shows an alert instead of
                // launching.
                s.Send("click btn_sure");
                s.WaitScreen("AlertPanel/txt: 请先使用线路页底部的“更改目录”");
                s.Send("click AlertPanel/btn");

                string lineRoot = s.Folder("old_debug");
                // A folder whose name ends like a line install folder (_debug) is refused as a
                // base.
                s.Send("click ChangeDirectory");
                s.Send(lineRoot);
                s.Expect(@"scope_rejected base=" + Regex.Escape(lineRoot) + " error_code=line_root");
                s.WaitScreen("AlertPanel/txt: 测试资源基础目录不能是某条线路的安装目录");
                s.Send("click AlertPanel/btn");

                // An accepted base gets catchfish.install.json written into it and is saved as
                // lastGoodInstallPath.
                string folder = ChooseBase(s, "base");
                s.WaitScreen("TestInstallDirectory/Path: 测试资源基础目录：" + Regex.Escape(folder) + "$");
                Assert.True(File.Exists(Path.Combine(folder, "catchfish.install.json")));
                Assert.Equal(folder, s.ReadConfig().lastGoodInstallPath);

                s.Send("click btn_sure");
                // Entering then prepares the base, with the line root at the base plus _debug.
                s.Expect(@"\[TestSharedYoo\] prepared base=" + Regex.Escape(folder) + " line_root=" + Regex.Escape(folder) + "_debug ");
            }
        }

        [Fact]
        public void Job19_CleanupPlanIsPagedConfirmedAndDeletesOnlyTheBasesLines()
        {
            using (var s = new PlayerSession())
            {
                Open(s);
                ChooseLine(s, "itest", 1);
                string folder = ChooseBase(s, "base");
                // Six sibling folders named base plus a line suffix; other_debug has a line suffix
                // but a different base, so it must survive the cleanup.
                string[] lines = { "_debug", "_debug2", "_yunying3", "_itest3_r2", "_itest3_r2_tmp", "_yoo_pool" };
                foreach (string suffix in lines)
                {
                    File.WriteAllText(Path.Combine(s.Folder("base" + suffix), "a.txt"), suffix);
                }
                string other = s.Folder("other_debug");

                s.Send("click ClearTestResources");
                string screen = s.Show();
                // Six folders fill two pages, and the first page has no Previous button.
                Assert.Contains("TestResourceCleanup/Page: 共 6 个目录   第 1/2 页", screen);
                Assert.DoesNotContain("Previous", screen);
                s.Send("click Next");
                screen = s.Show();
                Assert.Contains("第 2/2 页", screen);
                Assert.Contains("TestResourceCleanup/Previous/Label: 上一页", screen);

                // Confirm deletes exactly the six listed folders and keeps the base's own install
                // file.
                s.Send("click Confirm");
                s.Expect(@"\[TestSharedYoo\] cleanup_done base=" + Regex.Escape(folder) + " deleted=6");
                s.WaitScreen("TestResourceCleanup/Status: 清理完成");
                foreach (string suffix in lines)
                {
                    Assert.False(Directory.Exists(folder + suffix), suffix);
                }
                Assert.True(File.Exists(Path.Combine(folder, "catchfish.install.json")));
                Assert.True(Directory.Exists(other));

                Assert.Contains("TestResourceCleanup/Close/Label: 关闭", s.Show());
                // Closing the cleanup view returns to the main screen with the line choice
                // unchanged.
                s.Send("click TestResourceCleanup/Close");
                screen = s.Show();
                Assert.DoesNotContain("TestResourceCleanup", screen);
                Assert.Contains("SelectChannel/lab_channel: ITest【接口1】 / 客户端线1", screen);
            }
        }

        [Fact]
        public void Job20_EnterRunsTheNormalLaunchOnTheChosenLine()
        {
            using (var s = new PlayerSession())
            {
                // The same bytes are served as the game assembly and as the self-update package.
                byte[] client = Encoding.ASCII.GetBytes("MZ LYDR_INTERFACE_ENV");
                // The log below expects this package to be judged current, so the launch continues
                // without an update prompt.
                SelfUpdate(s, "200001010000", client);
                s.StandardServer(new[] { ("Catchfish_Data/Managed/Assembly-CSharp.dll", client) }, LineHost + "itest3/interface", LineHost + "itest3/update2");
                Open(s);
                ChooseLine(s, "itest3", 2);
                string folder = ChooseBase(s, "base");
                string lineRoot = folder + "_itest3_r2";
                s.PlaceGame(lineRoot);

                s.Send("click btn_sure");
                s.Expect(@"\[TestLauncherUpdate\] decision source=fixed_extraspare_https result=current");
                s.Expect(@"^\[LaunchInfo\] 游戏本体启动成功", 40);
                // No test options were chosen, so the command line carries only the environment
                // and the line.
                Assert.Equal("-10000-202501010000-LYDR_INTERFACE_ENV=itest3-LYDR_CLIENT_LINE=2", LaunchArgs(lineRoot)[0]);
                Assert.Equal(client, File.ReadAllBytes(Path.Combine(lineRoot, "Catchfish_Data", "Managed", "Assembly-CSharp.dll")));
                Assert.True(s.Server.Contains("^GET /" + LineHost + "itest3/interface/data/getResDownloadServer.do -> 200"));
                Assert.Equal(folder, s.ReadConfig().lastGoodInstallPath);
            }
        }

        [Fact]
        public void Job21_TestLauncherSelfUpdateDownloadsVerifiesAndStartsTheInstaller()
        {
            using (var s = new PlayerSession())
            {
                // The installer is a managed program that prints its usage when started bare.
                byte[] installer = File.ReadAllBytes(PlayerSession.GameServerExe);
                // The screen below expects an update to be offered for this manifest once Enter is
                // clicked.
                SelfUpdate(s, "209901010000", installer);
                Open(s);
                ChooseLine(s, "itest", 1);
                string lineRoot = ChooseBase(s, "base") + "_debug";

                s.Send("click btn_sure");
                s.WaitScreen("AlertPanel/txt: 检测到测试 Launcher 有.*内容更新", 15);
                s.Send("click AlertPanel/btn");
                // After the alert is accepted, the package is downloaded and its size and hash are
                // checked against the manifest before hand-off.
                s.Expect(@"\[TestLauncherUpdate\] verify source=fixed_extraspare_https result=ok remote_version=209901010000 bytes=" + installer.Length, 30);
                s.Expect(@"\[TestLauncherUpdate\] handoff source=fixed_extraspare_https result=started");
                // The launcher exits after the hand-off, the started installer prints its usage,
                // and the package is left in the line root.
                Assert.True(s.WaitForExit(15));
                s.Player.WaitFor(new Regex("usage: GameServer.exe"), 0, 10, "installer output");
                Assert.Equal(installer, File.ReadAllBytes(Path.Combine(lineRoot, "Lydr3dInstaller_Update_10000.exe")));
            }
        }

        [Fact]
        public void Job22_LoginSceneLinksShowsFirstLoginAndStartsTheGameFromTheResourceRoot()
        {
            // The login scene starts the game from the resource root, here the first fixed drive's
            // /waby; only what this test adds there is removed again.
            const string root = "/waby";
            // Records what exists before the test so the finally block removes only what this test
            // created and restores any earlier args file.
            string game = Path.Combine(root, "Catchfish.run"), args = Path.Combine(root, "launch_args.txt");
            bool madeRoot = !Directory.Exists(root), madeGame = !File.Exists(game);
            byte[] oldArgs = File.Exists(args) ? File.ReadAllBytes(args) : null;
            try
            {
                using (var s = new PlayerSession())
                {
                    if (madeGame)
                    {
                        s.PlaceGame(root);
                    }
                    // Set one second before now, so an args file written right after start still
                    // counts as new despite timestamp granularity.
                    DateTime before = DateTime.UtcNow.AddSeconds(-1);
                    s.Start("--scene", "Login");
                    s.Expect("^HTTP dispatcher linked: ", 30);
                    s.Expect("^消息处理器连接完成  OnLogicCommandLink");
                    s.WaitScreen("FirstLoginPanel/lab_tips: 登录成功，点击确定进入游戏", 15);
                    s.Send("click btn_confirm");
                    s.Expect("^runApp " + Regex.Escape(game) + "$");
                    // Waits up to 10 seconds for a fresh args file that names the new installer;
                    // the wait result is ignored, and the assertion below fails if the file never
                    // arrives.
                    SpinWait.SpinUntil(() => File.Exists(args) && File.GetLastWriteTimeUtc(args) > before && File.ReadAllText(args).Contains("NEWINSTALLER"), 10000);
                    // The second line holds the hand-off flag followed by a Base64 value.
                    Assert.Matches("^NEWINSTALLER-LaunchToClient==[A-Za-z0-9+/=]+$", File.ReadAllLines(args)[1]);
                    s.Send("quit");
                    // Quitting logs that the pre-download was cancelled.
                    s.Expect(@"^\[LauncherExit\] predownload_cancelled");
                }
            }
            finally
            {
                // Restores the earlier args file if there was one; otherwise the file is deleted
                // only if this test placed the game.
                if (oldArgs != null)
                {
                    File.WriteAllBytes(args, oldArgs);
                }
                else if (madeGame)
                {
                    File.Delete(args);
                }
                if (madeGame)
                {
                    File.Delete(game);
                }
                // The root is removed only if this test created it and nothing else was put there.
                if (madeRoot && Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length == 0)
                {
                    Directory.Delete(root);
                }
            }
        }
    }
}
