/*
 * Keeps the test launcher's folders in one layout: a chosen base folder marked by a sentinel file,
 * per-line install folders named after the base, and a shared pool folder that lines copy YooAsset
 * files to and from. The validation methods turn a chosen or saved folder into a normalized full
 * path, reject drive roots, line roots and pool folders, and write or check the sentinel. Prepare
 * and RefreshPrivateCache then create the current line's private cache and sync it with the pool
 * on a worker thread, while a coroutine reports progress. Cleanup has two steps:
 * TryCreateCleanupPlan lists the existing line, temp and pool folders under a base, and
 * ClearTestResources deletes them one at a time. Every public entry checks CanSelectInstallBase
 * first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace RalroNor.TestSharedYoo
{
    /// <summary>
    /// Shared mode (test launcher with a line selected): base B holds the marker file, each line
    /// installs to B plus its suffix (temporary files in that root plus "_tmp"), and the lines
    /// share YooAsset files through B plus "_yoo_pool". Otherwise every member passes through.
    /// </summary>
    public static class TestSharedYooCacheBootstrap
    {
        /// <summary>
        /// The pool is a sibling of the base, not a child: a base at C:\Games\T uses
        /// C:\Games\T_yoo_pool.
        /// </summary>
        private const string PoolSuffix = "_yoo_pool";
        private const string TempSuffix = "_tmp";
        /// <summary>
        /// Marks a file still being copied and also names the write probe, so ListFiles never
        /// treats either as a cached file.
        /// </summary>
        private const string PartSuffix = ".tmp";
        /// <summary>
        /// Both separators are trimmed, so paths written with either slash compare the same way.
        /// </summary>
        private static readonly char[] Separators = { '\\', '/' };

        /// <summary>
        /// The message is meant for the user. Callers catch it to show the text and stop, instead
        /// of continuing on a broken folder.
        /// </summary>
        public sealed class BlockedException : Exception
        {
            public BlockedException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// BaseRoot is never placed in Paths, so running a plan keeps the base folder and its
        /// sentinel.
        /// </summary>
        public sealed class CleanupPlan
        {
            public string BaseRoot { get; }
            public string PoolRoot => BaseRoot + PoolSuffix;
            public IReadOnlyList<string> Paths { get; }

            /// <summary>
            /// Only TryCreateCleanupPlan builds a plan. It passes a list that it no longer changes,
            /// behind a read-only view.
            /// </summary>
            internal CleanupPlan(string baseRoot, List<string> paths)
            {
                BaseRoot = baseRoot;
                Paths = paths.AsReadOnly();
            }
        }

        /// <summary>
        /// When this is false, every member falls back to plain behaviour: roots pass through
        /// unchanged, coroutines complete at once, and Try methods return false or true without
        /// touching disk.
        /// </summary>
        public static bool CanSelectInstallBase => Global.IsTestEve && Global.HasTestEnvironmentSelection;

        /// <summary>
        /// The return value means "handled in shared mode". False tells the caller to use its own
        /// logic. True with scopeError set means the folder was rejected. True with a null error
        /// means the base was marked, saved as lastGoodInstallPath, and activeInstallBase holds the
        /// line root.
        /// </summary>
        public static bool TryRememberValidatedInstallBase(string folder, out string activeInstallBase, out string scopeError)
        {
            activeInstallBase = null;
            scopeError = null;
            if (!CanSelectInstallBase) return false;
            if (!TryGetFullPath(folder, out string baseRoot))
            {
                scopeError = "测试资源基础目录无效：" + folder;
                // This returns true rather than false so the caller shows the error instead of
                // falling back to its non-shared path.
                return true;
            }
            scopeError = GetScopeError(baseRoot);
            if (scopeError != null) return true;
            try
            {
                // The sentinel turns the folder into a v2 base that IsV2Base recognizes. An
                // existing sentinel is left alone, so its createdUtc keeps the first time of
                // creation.
                string sentinel = Path.Combine(baseRoot, InstallDirValidator.SentinelFileName);
                if (!File.Exists(sentinel))
                {
                    File.WriteAllText(sentinel, "{\"layout\":\"test_shared_yoo\",\"version\":2,\"createdUtc\":\""
                        + DateTime.UtcNow.ToString("o") + "\"}");
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[TestSharedYoo] base_rejected base={baseRoot} error_code=sentinel_write error={exception.Message}");
                scopeError = "无法写入测试资源基础目录：" + baseRoot + "\n" + exception.Message;
                return true;
            }

            // TryLoad's result is ignored; the ?? covers a null config. Only lastGoodInstallPath
            // is changed before saving.
            LauncherConfigStore.TryLoad(out LauncherConfig config);
            config = config ?? new LauncherConfig();
            config.lastGoodInstallPath = baseRoot;
            LauncherConfigStore.Save(config);
            // The caller receives Global.GetTestReourceRoot for the base, which the log records as
            // line_root.
            activeInstallBase = Global.GetTestReourceRoot(baseRoot);
            Debug.Log($"[TestSharedYoo] base_remembered base={baseRoot} line_root={activeInstallBase}");
            return true;
        }

        /// <summary>
        /// This returns false when shared mode is off, the path cannot be resolved, or it holds no
        /// sentinel; the caller then treats it as no v2 base. It returns true for any v2 base.
        /// healthyBase is set only when the scope check passes, otherwise scopeError explains why.
        /// </summary>
        public static bool TryValidateStartupInstallBase(string installBase, out string healthyBase, out string scopeError)
        {
            healthyBase = null;
            scopeError = null;
            if (!CanSelectInstallBase || !TryGetFullPath(installBase, out string baseRoot) || !IsV2Base(baseRoot))
                return false;
            scopeError = GetScopeError(baseRoot);
            if (scopeError == null) healthyBase = baseRoot;
            return true;
        }

        /// <summary>
        /// "" when no v2 base is configured; an unreadable path or a v2 base out of scope throws.
        /// </summary>
        public static string GetInstallBaseForSelection(string configuredBase)
        {
            // A blank configured base means "none chosen" and yields an empty string, not an
            // exception.
            if (!CanSelectInstallBase || string.IsNullOrWhiteSpace(configuredBase)) return string.Empty;
            if (!TryGetFullPath(configuredBase, out string baseRoot))
                throw new BlockedException("测试资源基础目录无效：" + configuredBase);
            // A readable folder without a sentinel is treated as not a v2 base, unlike an
            // unresolvable path, which blocks.
            if (!IsV2Base(baseRoot)) return string.Empty;
            string scopeError = GetScopeError(baseRoot);
            if (scopeError != null) throw new BlockedException(scopeError);
            return baseRoot;
        }

        /// <summary>
        /// The pool result is discarded; the private cache is still created and the root
        /// normalized. In shared mode this can throw BlockedException.
        /// </summary>
        public static string PrepareOrFallback(string root)
        {
            return CanSelectInstallBase ? Prepare(root, out _) : root;
        }

        // Creates the line root's private cache and the pool; a null pool means the line runs on
        // its private cache alone.
        private static string Prepare(string root, out string pool)
        {
            // pool stays null on every return except the last, which signals private-only mode to
            // RefreshPrivateCache.
            pool = null;
            if (!TryGetFullPath(root, out string lineRoot))
                throw new BlockedException("测试线路安装目录无效：" + root);
            try
            {
                // A failure here blocks, because the line cannot run without its private cache. A
                // pool failure further down only degrades to private mode.
                Directory.CreateDirectory(GetPrivateCache(lineRoot));
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[TestSharedYoo] prepare_failed line_root={lineRoot} error={exception.Message} effective_mode=blocked");
                throw new BlockedException("无法创建测试线路目录：" + lineRoot + "\n" + exception.Message);
            }

            // The line root must be the current line's suffix appended to a v2 base that passes
            // the scope check. Anything else runs private.
            if (!TryGetBaseOfLineRoot(lineRoot, out string baseRoot))
            {
                Debug.LogWarning($"[TestSharedYoo] pool_unavailable line_root={lineRoot} error_code=no_v2_base effective_mode=private");
                return lineRoot;
            }
            string sharedPool = baseRoot + PoolSuffix;
            // TryMakeWritable creates the pool and proves it accepts writes before any sync
            // depends on it.
            if (!TryMakeWritable(sharedPool, out string poolError))
            {
                Debug.LogWarning($"[TestSharedYoo] pool_unavailable line_root={lineRoot} pool={sharedPool} error={poolError} effective_mode=private");
                return lineRoot;
            }
            pool = sharedPool;
            Debug.Log($"[TestSharedYoo] prepared base={baseRoot} line_root={lineRoot} pool={pool} effective_mode=shared");
            return lineRoot;
        }

        /// <summary>
        /// Maps the current line root back to its base, so what gets persisted is the base rather
        /// than a line folder. Outside shared mode the root is returned unchanged. A root that does
        /// not match the current line's suffix on a v2 base throws.
        /// </summary>
        public static string GetLegacyRootForPersistence(string root)
        {
            if (!CanSelectInstallBase) return root;
            if (TryGetBaseOfLineRoot(root, out string baseRoot)) return baseRoot;
            Debug.LogWarning($"[TestSharedYoo] persist_blocked root={root} error_code=not_v2_line_root");
            throw new BlockedException("当前安装目录不属于已选定的测试资源基础目录：" + root +
                "\n请在线路页使用“更改目录”重新选定后再进入。");
        }

        /// <summary>
        /// Pool files the private cache lacks go into it; private files the pool lacks or holds
        /// with another size go into the pool. Copies run on a worker thread, progress each frame.
        /// </summary>
        public static IEnumerator RefreshPrivateCache(Action<int, int> progress, Action<BlockedException> blocked, Action completed)
        {
            // completed is still invoked, so callers always move on whether or not shared mode is
            // active.
            if (!CanSelectInstallBase)
            {
                completed();
                yield break;
            }

            string lineRoot, pool;
            try
            {
                lineRoot = Prepare(Global.GetReourceRoot(), out pool);
            }
            catch (BlockedException exception)
            {
                blocked(exception);
                yield break;
            }
            // With no pool there is nothing to sync, and the line uses only its private cache.
            if (pool == null)
            {
                Debug.Log($"[TestSharedYoo] refresh_skipped line_root={lineRoot} effective_mode=private");
                completed();
                yield break;
            }

            var job = new SyncJob(GetPrivateCache(lineRoot), pool);
            // The copying runs off the main thread so large files do not stall frames. SyncJob's
            // counters are its only link back to this coroutine.
            Task task = Task.Run(job.Run);
            while (!task.IsCompleted)
            {
                // Until the worker finishes planning, Total is 0, so the first frames report 0 of
                // 0.
                progress?.Invoke(job.Done, job.Total);
                yield return null;
            }
            if (task.Exception != null)
            {
                // task.Exception is an AggregateException, and GetBaseException unwraps it to the
                // error raised inside Run. Files copied before the error stay in place.
                Exception error = task.Exception.GetBaseException();
                Debug.LogWarning($"[TestSharedYoo] refresh_failed line_root={lineRoot} pool={pool} error={error.Message} effective_mode=blocked");
                blocked(new BlockedException("测试共享资源同步失败，请检查磁盘空间和目录权限后重试：\n" + error.Message));
                yield break;
            }
            // The last in-loop report may predate the final copy, so this call guarantees callers
            // see Done equal to Total.
            progress?.Invoke(job.Done, job.Total);
            Debug.Log($"[TestSharedYoo] refresh_done line_root={lineRoot} pool={pool} to_private={job.ToPrivate} to_pool={job.ToPool} effective_mode=shared");
            completed();
        }

        /// <summary>
        /// Ensures the current line's private cache exists and accepts writes before the caller
        /// overwrites files in it. This returns true outside shared mode, and false with a
        /// user-facing message when the probe fails.
        /// </summary>
        public static bool TryPreparePrivateCacheForOverwrite(out string error)
        {
            error = null;
            if (!CanSelectInstallBase) return true;
            string cache = GetPrivateCache(Global.GetReourceRoot());
            if (TryMakeWritable(cache, out string reason)) return true;
            Debug.LogWarning($"[TestSharedYoo] overwrite_blocked cache={cache} error={reason}");
            error = "测试线路资源缓存目录不可写入：" + cache + "\n" + reason;
            return false;
        }

        /// <summary>
        /// On success the plan lists existing folders under a validated v2 base. Every false return
        /// comes with a user-facing reason, including a base that fails the scope check.
        /// </summary>
        public static bool TryCreateCleanupPlan(string installBase, out CleanupPlan plan, out string reason)
        {
            plan = null;
            reason = null;
            if (!CanSelectInstallBase)
            {
                reason = "请先选择测试接口环境和客户端线路，再清理测试资源。";
                return false;
            }
            if (string.IsNullOrWhiteSpace(installBase))
            {
                reason = "尚未选定测试资源基础目录，请先使用线路页底部的“更改目录”。";
                return false;
            }
            if (!TryGetFullPath(installBase, out string baseRoot) || !IsV2Base(baseRoot))
            {
                reason = "所选目录不是 v2 测试资源基础目录，无法清理：" + installBase;
                return false;
            }
            reason = GetScopeError(baseRoot);
            if (reason != null) return false;

            var paths = new List<string>();
            // Every environment and every line from MinLine to its max is visited, so folders of
            // lines that are not currently selected are cleaned too.
            foreach (LauncherTestInterfaceEnvironment environment in LauncherTestReleaseLineSettings.InterfaceEnvironments)
            {
                int maxLine = LauncherTestReleaseLineSettings.GetMaxLine(environment);
                for (int line = LauncherTestReleaseLineSettings.MinLine; line <= maxLine; line++)
                {
                    string suffix = LauncherTestEnvironment.GetInstallSuffix(environment, line);
                    AddCleanupPath(paths, baseRoot, baseRoot + suffix);
                    AddCleanupPath(paths, baseRoot, baseRoot + suffix + TempSuffix);
                }
            }
            // The pool comes last, so line folders are deleted before the shared files they were
            // synced from.
            AddCleanupPath(paths, baseRoot, baseRoot + PoolSuffix);
            plan = new CleanupPlan(baseRoot, paths);
            Debug.Log($"[TestSharedYoo] cleanup_plan base={baseRoot} paths={paths.Count}");
            return true;
        }

        // Deletes the plan's folders in turn on a worker thread; stops at the first failure.
        public static IEnumerator ClearTestResources(CleanupPlan plan, Action<string> status, Action<bool, string> completed)
        {
            int count = plan.Paths.Count;
            for (int index = 0; index < count; index++)
            {
                string path = plan.Paths[index];
                status?.Invoke($"正在删除（{index + 1}/{count}）：{path}");
                // A folder that no longer exists is skipped, so running a plan again after a
                // partial failure resumes where it stopped.
                Task task = Task.Run(() =>
                {
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                });
                while (!task.IsCompleted) yield return null;
                // The null-conditional gives null for a task that ran without error.
                Exception error = task.Exception?.GetBaseException();
                if (error != null)
                {
                    // deleted equals the loop index: the number of folders already removed before
                    // this one failed.
                    Debug.LogWarning($"[TestSharedYoo] cleanup_failed base={plan.BaseRoot} path={path} deleted={index} error={error.Message}");
                    completed(false, "删除失败：" + path + "\n" + error.Message);
                    yield break;
                }
                Debug.Log($"[TestSharedYoo] cleanup_deleted path={path}");
            }
            Debug.Log($"[TestSharedYoo] cleanup_done base={plan.BaseRoot} deleted={count}");
            completed(true, $"已清理 {count} 个目录，基础目录和路径设置已保留。");
        }

        /// <summary>
        /// Only folders that exist are listed. The case-insensitive check lists a folder once even
        /// if two environment and line pairs lead to it.
        /// </summary>
        private static void AddCleanupPath(List<string> paths, string baseRoot, string path)
        {
            // A folder holding a base marker is another base and is never deleted.
            if (Directory.Exists(path) && !IsV2Base(path) &&
                !paths.Exists(item => item.Equals(path, StringComparison.OrdinalIgnoreCase)))
                paths.Add(path);
        }

        /// <summary>
        /// Returns null for an acceptable base, otherwise a user-facing message. The checks run in
        /// order: drive root, then a name ending in the temp suffix or carrying a line suffix, then
        /// a name ending in the pool suffix. For example, X_yoo_pool_tmp is rejected with the
        /// line_root code, because the temp check comes first.
        /// </summary>
        private static string GetScopeError(string baseRoot)
        {
            // For a drive root this name is empty, which is why the drive-root test is done before
            // any name test.
            string name = Path.GetFileName(baseRoot);
            string code = null;
            string message = null;
            if (IsDriveRoot(baseRoot))
            {
                code = "drive_root";
                message = "测试资源基础目录不能是磁盘根目录：";
            }
            else if (name.EndsWith(TempSuffix, StringComparison.OrdinalIgnoreCase) ||
                LauncherTestEnvironment.TryStripInstallSuffix(name, out _))
            {
                code = "line_root";
                message = "测试资源基础目录不能是某条线路的安装目录或临时目录：";
            }
            else if (name.EndsWith(PoolSuffix, StringComparison.OrdinalIgnoreCase))
            {
                code = "pool";
                message = "测试资源基础目录不能是共享资源池目录：";
            }
            if (code == null) return null;
            Debug.LogWarning($"[TestSharedYoo] scope_rejected base={baseRoot} error_code={code}");
            return message + baseRoot + "\n请选择其他目录。";
        }

        /// <summary>
        /// Strips the current line's suffix from the root to recover its base. With suffix S,
        /// C:\Games\TS gives the candidate C:\Games\T, which must itself hold a sentinel and pass
        /// the scope check.
        /// </summary>
        private static bool TryGetBaseOfLineRoot(string root, out string baseRoot)
        {
            baseRoot = null;
            if (!Global.TryGetCurrentTestEnvironment(out LauncherTestInterfaceEnvironment environment, out int line) ||
                !TryGetFullPath(root, out string lineRoot))
                return false;
            string suffix = LauncherTestEnvironment.GetInstallSuffix(environment, line);
            // An empty suffix is refused, since the line root would then be the base itself.
            if (string.IsNullOrEmpty(suffix) || !lineRoot.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return false;
            string candidate = lineRoot.Substring(0, lineRoot.Length - suffix.Length);
            if (!IsV2Base(candidate) || GetScopeError(candidate) != null)
                return false;
            baseRoot = candidate;
            return true;
        }

        private static bool IsV2Base(string folder)
        {
            return File.Exists(Path.Combine(folder, InstallDirValidator.SentinelFileName));
        }

        /// <summary>
        /// Both Prepare and the sync use this path. Its subfolders are the only files the pool
        /// exchanges.
        /// </summary>
        private static string GetPrivateCache(string lineRoot)
        {
            return Path.Combine(Path.Combine(lineRoot, "Catchfish_Data"), "yoo");
        }

        private static bool IsDriveRoot(string full)
        {
            // C:\Games gives the root C:\, and both sides trim to compare C:\Games with C:, so it
            // is not a drive root. C:\ and C: both trim to C: and match.
            string root = Path.GetPathRoot(full) ?? string.Empty;
            return full.TrimEnd(Separators).Equals(root.TrimEnd(Separators), StringComparison.OrdinalIgnoreCase);
        }

        // Full path without a trailing separator (a drive root keeps its own form).
        private static bool TryGetFullPath(string path, out string full)
        {
            full = null;
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // Invalid characters or unsupported formats make GetFullPath throw, and that is
                // reported as an unusable path.
                full = Path.GetFullPath(path.Trim());
            }
            catch (Exception)
            {
                return false;
            }
            // C:\Games\T\ trims to C:\Games\T, which is longer than the trimmed root C:, so the
            // trimmed form is used. C:\ trims to C: of equal length, so it stays C:\.
            string trimmed = full.TrimEnd(Separators);
            if (trimmed.Length > (Path.GetPathRoot(full) ?? string.Empty).TrimEnd(Separators).Length)
                full = trimmed;
            return true;
        }

        /// <summary>
        /// Creates the folder, then writes and deletes a probe file. Any IO failure becomes the
        /// returned message rather than an exception.
        /// </summary>
        private static bool TryMakeWritable(string folder, out string error)
        {
            error = null;
            try
            {
                Directory.CreateDirectory(folder);
                string probe = Path.Combine(folder, ".write_probe" + PartSuffix);
                File.WriteAllText(probe, "probe");
                File.Delete(probe);
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Plans and performs a two-way copy between the private cache and the pool on a worker
        /// thread. The counters are its only output.
        /// </summary>
        private sealed class SyncJob
        {
            private readonly string privateCache;
            private readonly string pool;
            // Written by the worker only, read by the coroutine each frame.
            public volatile int Done, Total;
            /// <summary>
            /// Set during planning and read only after the task has finished.
            /// </summary>
            public int ToPrivate, ToPool;

            public SyncJob(string privateCache, string pool)
            {
                this.privateCache = privateCache;
                this.pool = pool;
            }

            public void Run()
            {
                // Both listings are taken before any copy, so files copied during this run do not
                // change what gets planned.
                Dictionary<string, long> poolFiles = ListFiles(pool);
                Dictionary<string, long> privateFiles = ListFiles(privateCache);
                var copies = new List<KeyValuePair<string, string>>();
                foreach (KeyValuePair<string, long> file in poolFiles)
                {
                    // Pool files go to the private cache only when missing there. A same-named
                    // file of a different size is instead sent the other way by the next loop.
                    if (!privateFiles.ContainsKey(file.Key))
                    {
                        copies.Add(new KeyValuePair<string, string>(Path.Combine(pool, file.Key), Path.Combine(privateCache, file.Key)));
                        ToPrivate++;
                    }
                }
                foreach (KeyValuePair<string, long> file in privateFiles)
                {
                    // Example: pool holds a (10 bytes) and c (7); private holds a (12) and b (5).
                    // Then c goes to private, a and b go to the pool, giving ToPrivate 1, ToPool 2
                    // and Total 3.
                    if (!poolFiles.TryGetValue(file.Key, out long size) || size != file.Value)
                    {
                        copies.Add(new KeyValuePair<string, string>(Path.Combine(privateCache, file.Key), Path.Combine(pool, file.Key)));
                        ToPool++;
                    }
                }
                Total = copies.Count;
                foreach (KeyValuePair<string, string> copy in copies)
                {
                    // Copying to a .tmp first and then moving it into place means the target never
                    // holds a half-copied file. An interrupted copy leaves only a .tmp, which
                    // ListFiles skips.
                    string part = copy.Value + PartSuffix;
                    Directory.CreateDirectory(Path.GetDirectoryName(copy.Value));
                    File.Copy(copy.Key, part, true);
                    if (File.Exists(copy.Value)) File.Delete(copy.Value);
                    File.Move(part, copy.Value);
                    Done++;
                }
            }

            /// <summary>
            /// Files in the cache's subfolders (the YooAsset packages) by relative path. Top-level
            /// files are the pre-download's archives and markers and are not shared; unfinished
            /// ".tmp" files are skipped.
            /// </summary>
            private static Dictionary<string, long> ListFiles(string root)
            {
                // The comparer is case-insensitive, matching the platform's file names. A missing
                // root yields an empty map, so everything from the other side is copied.
                var files = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                if (!Directory.Exists(root)) return files;
                foreach (string folder in Directory.GetDirectories(root))
                {
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        if (file.EndsWith(PartSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                        // The key is the path relative to root; for example root P and file
                        // P\pkg\a.bundle give pkg\a.bundle. Root has no trailing separator, and
                        // TrimStart drops the leading one.
                        files[file.Substring(root.Length).TrimStart(Separators)] = new FileInfo(file).Length;
                    }
                }
                return files;
            }
        }
    }
}
