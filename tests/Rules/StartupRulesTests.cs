/*
 * Checks three startup rules. The first counts boots that never reached success within a time
 * window to decide on repair mode. The second validates a chosen install folder against existence
 * and free disk space. The third covers the player-prefs store, which writes to a registry key
 * under the current user and, on reads, falls back to an encoded file and then to Unity's
 * PlayerPrefs. All tests run inside the temporary HOME, so boot history and the player log land in
 * throwaway folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using RalroNor;
using Xunit;

namespace Tests.Rules
{
    public class BootFailTrackerTests : TempHomeTest
    {
        private static string HistoryPath => Path.Combine(UnityEngine.Application.persistentDataPath, "boot_history.json");

        /// <summary>
        /// Uses a two-minute window and a threshold of three: repair is suggested once three or
        /// more unsuccessful boots fall inside the window, the current boot included.
        /// </summary>
        private static bool Begin(out int count) => BootFailTracker.BeginBootAndShouldEnterRepair(TimeSpan.FromMinutes(2), 3, out count);

        [Theory]
        [InlineData("bbsb", 2)]
        [InlineData("bbcb", 1)]
        public void MarkedOrClearedBootsAreNotCounted(string steps, int count)
        {
            // In the steps, b begins a boot, s marks the latest boot successful, and c clears the
            // history. For bbsb the second boot is marked successful, so the last boot counts
            // itself and the first, giving 2. For bbcb the clear leaves only the last boot, giving
            // 1.
            bool result = false;
            int fails = 0;
            foreach (char step in steps)
            {
                if (step == 'b')
                {
                    result = Begin(out fails);
                }
                else if (step == 's')
                {
                    BootFailTracker.MarkBootSucceeded();
                }
                else
                {
                    BootFailTracker.Clear();
                }
            }
            Assert.Equal((false, count), (result, fails));
        }

        [Theory]
        [InlineData("old", 2)]
        [InlineData("many", 50)]
        [InlineData("garbage", 1)]
        public void HistoryKeepsRecentRecordsOnly(string history, int count)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // With a two-minute window, the records from 180 and 150 seconds ago drop out, the one
            // from 60 seconds ago stays, and the new boot makes 2. Sixty recent records are
            // trimmed to 50. An unreadable file is treated as empty history, giving 1.
            var records = history == "old"
                ? new[] { now - 180000, now - 150000, now - 60000 }
                : Enumerable.Repeat(now - 1000, 60).ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath));
            File.WriteAllText(HistoryPath, history == "garbage" ? "{garbage"
                : JsonConvert.SerializeObject(new { records = records.Select(t => new { utcMs = t, success = false }) }));
            Assert.Equal(count >= 3, Begin(out int fails));
            Assert.Equal(count, fails);
        }
    }

    public class InstallDirValidatorTests : TempHomeTest
    {
        /// <summary>
        /// The temporary folder is judged against the free space of the drive at /, so the expected
        /// results follow the host machine.
        /// </summary>
        private static readonly bool RootHasTenGb = new DriveInfo("/").TotalFreeSpace > 10L * 1024 * 1024 * 1024;

        [Theory]
        [InlineData("", "安装路径是空")]
        [InlineData("/no/such/folder", "安装路径不存在")]
        public void MissingFolderIsRejected(string folder, string reason)
        {
            Assert.False(InstallDirValidator.IsValidInstallDir(folder, out string why));
            Assert.Contains(reason, why);
        }

        [Fact]
        public void ExistingFolderWithForwardSlashesPassesOnAFixedDriveWithTenGb()
        {
            Assert.Equal(RootHasTenGb, InstallDirValidator.IsValidInstallDir(Temp + "/", out string why));
            Assert.Equal(RootHasTenGb ? "" : "对应的硬盘的可用空间已不足10GB，请重新选择安装路径", why);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FirstInstallNeedsFortyGbUnlessTheGameIsThere(bool installed)
        {
            // A relative game root without Catchfish.run counts as a first install, which needs 40
            // GB, and the expected message reports 0.00 GB available for it. With the executable
            // present, only the 10 GiB rule applies.
            string gameRoot = "relative_game_root";
            if (installed)
            {
                gameRoot = Path.Combine(Temp, "game");
                Directory.CreateDirectory(gameRoot);
                File.WriteAllText(Path.Combine(gameRoot, "Catchfish.run"), "");
            }
            bool valid = InstallDirValidator.IsValidInstallDir(Temp, out string why, gameRoot);
            Assert.Equal(installed && RootHasTenGb, valid);
            if (!installed)
            {
                Assert.StartsWith("首次安装需要至少 40 GB 可用空间，当前剩余 0.00 GB", why);
            }
        }

        [Theory]
        [InlineData(42949672959L, false)]
        [InlineData(42949672960L, true)]
        public void FirstInstallSpaceIsFortyGiB(long available, bool enough)
        {
            // The bound is 40 × 1024³ = 42949672960 bytes: one byte less fails and exactly that
            // amount passes. The private method is reached through reflection.
            Assert.Equal(enough, (bool)Rx.Call(typeof(InstallDirValidator), "HasFirstInstallSpace", available));
        }

        [Fact]
        public void DiskSpaceCheckRejectsUnusablePaths()
        {
            // A path containing a NUL character cannot be measured and is reported as an illegal
            // install path instead of throwing.
            Assert.False(InstallDirValidator.HasEnoughDiskSpace("a\0b", out string why));
            Assert.Contains("安装路径非法", why);
        }
    }

    public class MyPlayerPrefsTests : TempHomeTest
    {
        /// <summary>
        /// Keys are written under this current-user registry key. Each test uses fresh random key
        /// names, and Dispose deletes them while tolerating a missing key or value.
        /// </summary>
        private const string RegistryPath = @"Software\世熠网络科技（上海）有限公司\猎鱼达人3D";
        private readonly string previousFolder = Global.g_PlayerPrefsFolderPath;
        private readonly List<string> keys = new List<string>();

        public MyPlayerPrefsTests()
        {
            // The prefs file folder is redirected into the temporary folder and restored in
            // Dispose.
            Global.g_PlayerPrefsFolderPath = Path.Combine(Temp, "prefs");
        }

        private string PrefsFile => Path.Combine(Global.g_PlayerPrefsFolderPath, Global.g_PlayerPrefsFilePath);

        private string NewKey()
        {
            keys.Add("rules_" + Guid.NewGuid().ToString("N"));
            return keys[keys.Count - 1];
        }

        private static void SetFile(string key, object value)
        {
            Rx.Call(typeof(MyPlayerPrefs), value is int ? "SetIntFile" : "SetStringFile", key, value);
        }

        public override void Dispose()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
            {
                keys.ForEach(k => key?.DeleteValue(k, false));
            }
            Global.g_PlayerPrefsFolderPath = previousFolder;
            base.Dispose();
        }

        [Fact]
        public void WriteGoesToTheRegistryAndWinsOverTheFile()
        {
            string key = NewKey();
            SetFile(key, "file");
            string before = File.ReadAllText(PrefsFile);
            // SetString writes only to the registry: the file written earlier stays unchanged, yet
            // the read returns the registry value.
            MyPlayerPrefs.SetString(key, "reg");
            Assert.Equal("reg", MyPlayerPrefs.GetString(key, "d"));
            using (RegistryKey stored = Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                Assert.Equal("reg", stored.GetValue(key));
            }
            Assert.Equal(before, File.ReadAllText(PrefsFile));
        }

        [Fact]
        public void RegistryMissReadsTheObfuscatedFile()
        {
            string key = NewKey();
            // Before anything is written, the default is returned. After writing to the file,
            // neither key nor value appears in plain text, but reading still recovers the value.
            Assert.Equal("d", Rx.Call(typeof(MyPlayerPrefs), "GetExistingString", key, "d"));
            SetFile(key, "a:b");
            string text = File.ReadAllText(PrefsFile);
            Assert.DoesNotContain(key, text);
            Assert.DoesNotContain("a:b", text);
            Assert.Equal("a:b", Rx.Call(typeof(MyPlayerPrefs), "GetExistingString", key, "d"));
        }

        [Theory]
        [InlineData("not a number", 7)]
        [InlineData(null, 5)]
        public void IntFallsBackToTheFileOnBadTextAndToPlayerPrefsOnTheDefault(string registryText, int expected)
        {
            string key = NewKey();
            // Non-numeric registry text is skipped in favour of the file's 7. With nothing in the
            // registry or the file, the value comes from Unity's PlayerPrefs.
            if (registryText != null)
            {
                MyPlayerPrefs.SetString(key, registryText);
                SetFile(key, 7);
            }
            else
            {
                UnityEngine.PlayerPrefs.SetInt(key, 5);
            }
            Assert.Equal(expected, MyPlayerPrefs.GetInt(key, 0));
        }
    }
}
