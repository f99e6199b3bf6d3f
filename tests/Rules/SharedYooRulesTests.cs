using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalroNor;
using Xunit;
using Bootstrap = RalroNor.TestSharedYoo.TestSharedYooCacheBootstrap;

namespace Tests.Rules
{
    public class SharedYooRulesTests : TempHomeTest
    {
        private readonly string baseRoot;

        /// <summary>
        /// Settings come from the shipped line file, so itest and its suffixes resolve as in a real
        /// build. The base root sits inside the temporary HOME.
        /// </summary>
        public SharedYooRulesTests()
        {
            LineSettings.Shipped();
            baseRoot = Path.Combine(Temp, "B");
        }

        public override void Dispose()
        {
            Rx.SetStatic(typeof(Global), "isTest", false);
            Global.CurrChannel = 0;
            base.Dispose();
        }

        /// <summary>
        /// Shared mode needs both the test-launcher flag and a selected test environment; the
        /// pass-through test drops one of them at a time.
        /// </summary>
        private static void Shared(bool testLauncher = true, bool selection = true)
        {
            Rx.SetStatic(typeof(Global), "isTest", testLauncher);
            if (selection)
            {
                Global.SelectTestEnvironment("itest", 2);
            }
        }

        private static void MakeBase(string folder)
        {
            Directory.CreateDirectory(folder);
            // The sentinel file is what marks a folder as a v2 base; its content is not examined
            // here.
            File.WriteAllText(Path.Combine(folder, InstallDirValidator.SentinelFileName), "{}");
        }

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void OutsideSharedModeEverythingPassesThrough(bool testLauncher, bool selection)
        {
            Shared(testLauncher, selection);
            MakeBase(baseRoot);
            // Without shared mode the bootstrap refuses to remember a base and creates no folder
            // for it. It returns the given roots unchanged, allows overwriting, refuses cleanup
            // with a non-empty reason, and completes the refresh routine without yielding.
            Assert.False(Bootstrap.CanSelectInstallBase);
            Assert.False(Bootstrap.TryRememberValidatedInstallBase(Path.Combine(Temp, "C"), out string active, out string error));
            Assert.Equal((null, null), (active, error));
            Assert.False(Directory.Exists(Path.Combine(Temp, "C")));
            Assert.False(Bootstrap.TryValidateStartupInstallBase(baseRoot, out _, out _));
            Assert.Equal("", Bootstrap.GetInstallBaseForSelection(baseRoot));
            Assert.Equal("x", Bootstrap.PrepareOrFallback("x"));
            Assert.Equal("x", Bootstrap.GetLegacyRootForPersistence("x"));
            Assert.True(Bootstrap.TryPreparePrivateCacheForOverwrite(out error));
            Assert.False(Bootstrap.TryCreateCleanupPlan(baseRoot, out Bootstrap.CleanupPlan plan, out string reason));
            Assert.Null(plan);
            Assert.NotEmpty(reason);
            int completed = 0;
            var routine = Bootstrap.RefreshPrivateCache((done, total) => { }, e => throw e, () => completed++);
            // MoveNext returning false on its first call shows the refresh finishes synchronously,
            // having called the completion callback once.
            Assert.False(routine.MoveNext());
            Assert.Equal(1, completed);
        }

        [Theory]
        [InlineData("B_debug2")]
        [InlineData("B_tmp")]
        [InlineData("B_yoo_pool")]
        [InlineData("/")]
        public void LineRootsTemporaryFoldersPoolsAndDriveRootsAreOutOfScope(string name)
        {
            Shared();
            // Path.Combine returns a rooted second argument unchanged, so the "/" case tests the
            // drive root itself.
            string folder = Path.Combine(Temp, name);
            // True, together with a null active base and an error, means the path was handled and
            // rejected. Nothing is written into it and no launcher configuration is saved.
            Assert.True(Bootstrap.TryRememberValidatedInstallBase(folder, out string active, out string error));
            Assert.Null(active);
            Assert.EndsWith("请选择其他目录。", error);
            Assert.False(File.Exists(Path.Combine(folder, InstallDirValidator.SentinelFileName)));
            Assert.False(LauncherConfigStore.ExistConfig());
            if (name != "/")
            {
                // Even when such a folder carries the sentinel, it is not accepted at startup, and
                // asking for it as the selection base throws BlockedException.
                MakeBase(folder);
                Assert.True(Bootstrap.TryValidateStartupInstallBase(folder, out string healthy, out error));
                Assert.Null(healthy);
                Assert.NotNull(error);
                Assert.Throws<Bootstrap.BlockedException>(() => Bootstrap.GetInstallBaseForSelection(folder));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LineRootSharesThePoolOnlyUnderAV2Base(bool v2)
        {
            Shared();
            if (v2)
            {
                MakeBase(baseRoot);
            }
            string lineRoot = baseRoot + "_debug2";
            Assert.Equal(lineRoot, Bootstrap.PrepareOrFallback(lineRoot + "/"));
            Assert.True(Directory.Exists(Path.Combine(lineRoot, "Catchfish_Data", "yoo")));
            // The line's yoo cache folder is created either way, but the shared pool is created
            // only next to a base that holds the sentinel. Without a sentinel, asking for the
            // legacy root to persist throws instead of returning the base.
            Assert.Equal(v2, Directory.Exists(baseRoot + "_yoo_pool"));
            if (v2)
            {
                Assert.Equal(baseRoot, Bootstrap.GetLegacyRootForPersistence(lineRoot));
            }
            else
            {
                Assert.Throws<Bootstrap.BlockedException>(() => Bootstrap.GetLegacyRootForPersistence(lineRoot));
            }
        }

        [Fact]
        public void UnwritableLineRootBlocksPreparingAndOverwriting()
        {
            Shared();
            File.WriteAllText(Path.Combine(Temp, "file"), "");
            // A regular file sits where a folder is expected, so the line root cannot be created.
            // Preparing it throws, and preparing the private cache for overwrite reports that the
            // path is not writable.
            Assert.Throws<Bootstrap.BlockedException>(() => Bootstrap.PrepareOrFallback(Path.Combine(Temp, "file", "B_debug2")));
            Global.SetReourceRoot(Path.Combine(Temp, "file", "B"));
            Assert.False(Bootstrap.TryPreparePrivateCacheForOverwrite(out string error));
            Assert.Contains("不可写入", error);
        }

        [Fact]
        public void RefreshCopiesMissingPackageFilesBothWays()
        {
            Shared();
            MakeBase(baseRoot);
            Global.SetReourceRoot(baseRoot);
            // The pool and the private cache start with different files. The pool side has a and
            // d; the cache side has sub/b and a d of a different length. Both sides hold s with
            // equal lengths, and the cache also has a .tmp file and a file at its top level.
            string pool = baseRoot + "_yoo_pool", cache = Path.Combine(baseRoot + "_debug2", "Catchfish_Data", "yoo");
            Write(Path.Combine(pool, "pkg", "a.bundle"), "pool-a");
            Write(Path.Combine(pool, "pkg", "s.bundle"), "AAA");
            Write(Path.Combine(pool, "pkg", "d.bundle"), "D");
            Write(Path.Combine(cache, "pkg", "sub", "b.bundle"), "priv-b");
            Write(Path.Combine(cache, "pkg", "s.bundle"), "BBB");
            Write(Path.Combine(cache, "pkg", "d.bundle"), "DDDD");
            Write(Path.Combine(cache, "pkg", "c.bundle.tmp"), "part");
            Write(Path.Combine(cache, "top.zip"), "zip");
            var reports = new List<(int, int)>();
            int completed = 0;
            Frames.Drive(Bootstrap.RefreshPrivateCache((done, total) => reports.Add((done, total)), e => throw e, () => completed++));
            Assert.Equal(1, completed);
            // Three copies are made: a into the cache, and sub/b plus the longer d into the pool.
            // s keeps each side's own content, and neither the .tmp file nor the top-level zip
            // reaches the pool, so the last progress report is (3, 3).
            Assert.Equal((3, 3), reports.Last());
            Assert.Equal("pool-a", File.ReadAllText(Path.Combine(cache, "pkg", "a.bundle")));
            Assert.Equal("priv-b", File.ReadAllText(Path.Combine(pool, "pkg", "sub", "b.bundle")));
            Assert.Equal("DDDD", File.ReadAllText(Path.Combine(pool, "pkg", "d.bundle")));
            Assert.Equal("AAA", File.ReadAllText(Path.Combine(pool, "pkg", "s.bundle")));
            Assert.Equal("BBB", File.ReadAllText(Path.Combine(cache, "pkg", "s.bundle")));
            Assert.False(File.Exists(Path.Combine(pool, "pkg", "c.bundle.tmp")));
            Assert.False(File.Exists(Path.Combine(pool, "top.zip")));
        }

        [Fact]
        public void CleanupDeletesOnlyTheLineFoldersAndPoolOfTheBase()
        {
            Shared();
            MakeBase(baseRoot);
            // _debug, _debug2_tmp and _itest3_r2 belong to lines of this base, but _direct and
            // _debug9x are left out of the plan. _yunying carries the sentinel, so it counts as a
            // base of its own.
            foreach (string suffix in new[] { "_debug", "_debug2_tmp", "_itest3_r2", "_yoo_pool", "_direct", "_debug9x" })
            {
                Directory.CreateDirectory(baseRoot + suffix);
            }
            MakeBase(baseRoot + "_yunying");
            Assert.True(Bootstrap.TryCreateCleanupPlan(baseRoot, out Bootstrap.CleanupPlan plan, out string reason));
            Assert.Equal((baseRoot, baseRoot + "_yoo_pool"), (plan.BaseRoot, plan.PoolRoot));
            // Plan paths are compared after an ordinal sort, so the order the plan produces does
            // not matter.
            Assert.Equal(new[] { "_debug", "_debug2_tmp", "_itest3_r2", "_yoo_pool" }.Select(s => baseRoot + s),
                plan.Paths.OrderBy(p => p, StringComparer.Ordinal));
            var statuses = new List<string>();
            (bool, string) result = (false, null);
            // One status line is reported per deleted path, four here. The base itself and its
            // sentinel stay in place.
            Frames.Drive(Bootstrap.ClearTestResources(plan, statuses.Add, (ok, message) => result = (ok, message)));
            Assert.True(result.Item1);
            Assert.Equal(4, statuses.Count);
            Assert.All(plan.Paths, p => Assert.False(Directory.Exists(p)));
            Assert.True(File.Exists(Path.Combine(baseRoot, InstallDirValidator.SentinelFileName)));
            Assert.True(Directory.Exists(baseRoot + "_direct") && Directory.Exists(baseRoot + "_yunying"));
        }

        [Theory]
        [InlineData("", "尚未选定")]
        [InlineData("C", "不是 v2")]
        [InlineData("B_debug", "不能是某条线路")]
        public void CleanupNeedsAV2BaseInScope(string name, string reason)
        {
            Shared();
            MakeBase(Path.Combine(Temp, "B_debug"));
            Directory.CreateDirectory(Path.Combine(Temp, "C"));
            // Cleanup is refused for an empty path, for a folder without the sentinel, and for a
            // line folder even when that folder carries the sentinel. Each refusal gives a reason
            // and no plan.
            Assert.False(Bootstrap.TryCreateCleanupPlan(name == "" ? "" : Path.Combine(Temp, name), out Bootstrap.CleanupPlan plan, out string why));
            Assert.Null(plan);
            Assert.Contains(reason, why);
        }
    }
}
