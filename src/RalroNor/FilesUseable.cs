/*
 * Checks and repairs the launcher's core resource files against a remote catalog before the game
 * starts. StartVerify resets the shared counters and starts the StartCheck coroutine, which runs
 * these steps in order: an optional test-launcher self-update, the resource-server lookup, the app
 * update check, the catalog fetch, a scan of local files, and bounded parallel downloads. After
 * that it runs pre-download version info, renames 32-bit files and copies the default resources
 * file. Progress, errors and completion are reported through the three callbacks stored by
 * StartVerify. The download coroutines share the byte and count fields that the scan loop polls
 * each frame.
 */
using Common.Util;
using Framework.Util;
using RalroNor;
using RalroNor.Diagnostics;
using RalroNor.TestLauncherUpdate;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// One queued download: the local target path, the remote URL with the md5 suffix already added,
/// and the md5 and byte size the downloaded data must match before it is written.
/// </summary>
public class WillLoadRemoteFileInfo
{
    public string localFile;
    public string remoteFile;
    public string md5;
    public ulong size;

    public WillLoadRemoteFileInfo(string localFile, string remoteFile, string md5, ulong size)
    {
        this.localFile = localFile;
        this.remoteFile = remoteFile;
        this.md5 = md5;
        this.size = size;
    }
}

namespace RalroNor
{
    public class FilesUseable : MonoSingleton<FilesUseable>
    {
        /// <summary>
        /// 正式版文件名称后缀
        /// </summary>
        const string formalSuffix = ".waby123";
        /// <summary>
        /// Shared by the catalog fetch and each file download; both wait one second between failed
        /// attempts.
        /// </summary>
        private const int retryCount = 5;
        /// <summary>
        /// Used as the catalog request timeout, and as the number of seconds a file download may go
        /// without receiving a byte before it is aborted.
        /// </summary>
        private const float downloadIdleTimeout = 30f;

        string remoteCatalogFileName = "catalog.dat";
        string localRootPath = "";
        string remoteRootPath = "";
        string lastCheckMd5CacheFile = "";
        string remoteFileMd5 = "";
        string remoteText;
        /// <summary>
        /// Stays true unless the catalog's md5 matches the marker saved after the last fully
        /// successful update; when false, existing local files are not hashed during the scan.
        /// </summary>
        bool hasFilesUpdate = true;
        public bool isLoadError = false;
        /// <summary>
        /// Upper bound on download coroutines running at once; loadingCount is compared against it.
        /// </summary>
        int maxLoadCount = 16;
        int loadingCount = 0;
        /// <summary>
        /// Both counts are set again by CheckChangeFiles before they are read, so these starting
        /// values only matter before the first scan.
        /// </summary>
        int totalCount = 1;
        int completeCount = 1;
        int errorCount = 0;

        /// <summary>
        /// totalBytes is the sum of catalog sizes of queued files, loadedBytes counts finished
        /// downloads, and downloadingBytes holds the bytes received so far by downloads still in
        /// flight.
        /// </summary>
        ulong totalBytes = 0, loadedBytes = 0, downloadingBytes = 0;
        private InstallerEventDelegate.LoadProgress loadProgressCallback;
        private InstallerEventDelegate.LoadCompeted loadCompetedCallback;
        private InstallerEventDelegate.LoadError loadErrorCallback;
        #region 提供给外部使用的接口

        /// <summary>
        /// 开始本地文件校验，如果有更新会先拉取更新
        /// </summary>
        public void StartVerify(InstallerEventDelegate.LoadProgress loadProgress, InstallerEventDelegate.LoadCompeted loadCompeted, InstallerEventDelegate.LoadError loadError)
        {
            // The callbacks are stored in fields because every coroutine below reports through
            // them. loadProgressCallback is invoked without a null check, so a progress callback
            // must be supplied.
            loadProgressCallback = loadProgress;
            loadCompetedCallback = loadCompeted;
            loadErrorCallback = loadError;

            //是不是有更新包
            this.hasFilesUpdate = true;
            isLoadError = false;
            // completeCount and totalCount are not reset here; CheckChangeFiles sets them once the
            // scan has built the download list.
            loadingCount = 0;
            errorCount = 0;

            totalBytes = 0;
            loadedBytes = 0;
            downloadingBytes = 0;

            // All local paths, including the md5 marker file, are built from this root. It must be
            // set before StartCheck runs.
            localRootPath = Global.GetReourceRoot() + "/";
            lastCheckMd5CacheFile = localRootPath + "check_version_md5";
            StartCoroutine(StartCheck());
        }

      
        #endregion

        #region 协程实现的具体实现
        /// <summary>
        /// Each step ends the coroutine early on failure. When a step fails, the error callback or
        /// an alert has already been raised by that step or right here, and the completion callback
        /// is never invoked.
        /// </summary>
        IEnumerator StartCheck()
        {
            var usesFixedTestLauncherUpdate = Global.ShouldUseFixedTestLauncherSelfUpdate;
            // When the fixed test-launcher self-update is used, it replaces the AppUpdate check
            // further down. Startup stops if that check failed or if it launched an installer.
            if (usesFixedTestLauncherUpdate)
            {
                yield return TestLauncherSelfUpdateService.Check(
                    loadProgressCallback,
                    loadErrorCallback);
                if (!TestLauncherSelfUpdateService.CheckSucceeded
                    || TestLauncherSelfUpdateService.InstallerStarted)
                    yield break;
            }

            yield return GetResDownloadServer();
            // Without a resource server the rest cannot proceed. The alert quits the application
            // only when the YES button is chosen.
            if (!_resServerOk)
            {
                AlertPanel.Show("资源地址获取失败，请检查您的网络连接。点击“确定”后，游戏将自动关闭", (int type) =>
                {
                    if (type == AlertPanel.YES)
                    {
                        Application.Quit();
                    }
                }, false);
                Debug.Log("资源下载地址获取失败，启动流程中止。");
                yield break;
            }

            if (!usesFixedTestLauncherUpdate)
            {
                //获取热更新文件地址（不管账号状态都会调用接口）
                yield return AppUpdate.Check(loadProgressCallback, loadErrorCallback);

                if (!AppUpdate.s_CheckRemoteConfigSuccess)
                {
                    AlertPanel.Show("请求服务器版本控制信息失败，请检查您的网络连接。点击“确定”后，游戏将自动关闭", (int type) =>
                    {
                        if (type == AlertPanel.YES)
                        {
                            Application.Quit();
                        }
                    }, false);
                    yield break;
                }

                // A new app version is handled by AppUpdate, so resource verification is not run.
                if (AppUpdate.hasNewAppVersion)
                    yield break;
            }

            yield return CheckConfigFile();
            Debug.Log("--------5--------:");
            // CheckConfigFile has already reported the error when no catalog text could be
            // obtained.
            if (string.IsNullOrEmpty(remoteText))
            {
                yield break;
            }

            yield return CheckChangeFiles();

            // isLoadError covers invalid catalog lines, lack of disk space and failed downloads;
            // each of these has already invoked the error callback.
            if (isLoadError || Global.isQuitApp)
                yield break;

            var preDownloadManager = MonoSingleton<PreDownloadManger>.GetInstance();
            yield return preDownloadManager.GetVersionInfo(loadProgressCallback);
            if (Global.isQuitApp || preDownloadManager.IsStopping)
                yield break;
            // Unpacking failures and shared cache errors from the pre-download step are forwarded
            // as the error message, and completion is not signalled.
            if (preDownloadManager.UnzipFailure != null)
            {
                loadErrorCallback?.Invoke(preDownloadManager.UnzipFailure);
                yield break;
            }
            if (preDownloadManager.HasSharedCacheBlockingError)
            {
                loadErrorCallback?.Invoke(preDownloadManager.SharedCacheBlockingErrorMessage);
                yield break;
            }

            // These two file fix-ups run only after every download and check has succeeded.
            Check32BitDll();
            UnityDefaultResourcesHandler();

            Global.CurrLaunchState = LaunchState.None;
            loadCompetedCallback?.Invoke();
        }



        bool _resServerOk;
        /// <summary>
        /// Sets _resServerOk, which StartCheck reads after this coroutine finishes. remoteRootPath
        /// is assigned on every path, but StartCheck only continues when the flag is true.
        /// </summary>
        IEnumerator GetResDownloadServer()
        {
            _resServerOk = false;
            // The appended current seconds value makes each request URL distinct.
            string url = Global.GetInterfaceURL() + "/data/getResDownloadServer.do?" + Global.GetTotalSeconds().ToString();
            WWW www = new WWW(url);
            while (!www.isDone)
            {
                yield return null;
            }

            try
            {
                if (!string.IsNullOrEmpty(www.error))
                {
                    LauncherCrashSight.FinalFailure("ResourceServer", www.error);
                    remoteRootPath = Global.GetRemoteUpdateURL() + "/";
                    yield break;
                }
                else
                {
                    if (!Global.IsTestSelectResDownload)
                    {
                        // The unescaped response text becomes the resource download address unless
                        // a test selection of the download address is active.
                        Global.resDownloadFile = WWW.UnEscapeURL(www.text);
                    }

                    remoteRootPath = Global.GetRemoteUpdateURL() + "/";
                    _resServerOk = true;
                }
            }
            catch (Exception e)
            {
                LauncherCrashSight.FinalFailure("ResourceServer", e.Message);
                remoteRootPath = Global.GetRemoteUpdateURL() + "/";
            }
            finally
            {
                // The WWW object is disposed on every exit, including the early yield break in the
                // error branch.
                www.Dispose();
            }
        }
        /// <summary>
        /// Fills remoteText with the remote catalog, falling back to a local copy. It also sets
        /// remoteFileMd5 and may clear hasFilesUpdate.
        /// </summary>
        IEnumerator CheckConfigFile()
        {
            string url = remoteRootPath + remoteCatalogFileName;
            string catalogPath = url + "?" + Global.GetTotalSeconds().ToString();
            bool isError = false;
            string catalogFailure = "empty catalog";
            Debug.Log("load remote catalog file path ->" + catalogPath);

            // A failed attempt waits one second and retries. The last failed attempt records the
            // HTTP code and error and leaves the loop. A successful attempt reaches the break
            // after the using block.
            for (int i = 0; i < retryCount; i++)
            {
                if (Global.isQuitApp)
                    yield break;

                using (var request = UnityWebRequest.Get(catalogPath))
                {
                    // CeilToInt turns the 30-second float into the whole seconds that
                    // UnityWebRequest.timeout takes.
                    request.timeout = Mathf.CeilToInt(downloadIdleTimeout);
                    yield return request.SendWebRequest();
                    if (!request.isDone || !string.IsNullOrEmpty(request.error))
                    {
                        Debug.Log("重试(" + i + ")->" + catalogPath);
                        if (i == retryCount - 1)
                        {
                            isError = true;
                            catalogFailure = $"HTTP {request.responseCode}: {request.error}";
                            break;
                        }
                        yield return new WaitForSeconds(1);
                        continue;
                    }

                    string text = request.downloadHandler.text;
                    // The "verified:" prefix has to match the format written to the marker file at
                    // the end of CheckChangeFiles for the comparison below to succeed.
                    var remoteMd5 = "verified:" + MD5Util.GetMD5String(text);
                    remoteFileMd5 = remoteMd5;

                    var localMd5 = "";
                    // Only the first line of the marker is compared. A missing or empty marker
                    // leaves hasFilesUpdate true, so every existing file is hashed.
                    if (File.Exists(lastCheckMd5CacheFile))
                    {
                        var lastCheckdatas = File.ReadAllLines(lastCheckMd5CacheFile);
                        if (lastCheckdatas.Length > 0)
                        {
                            localMd5 = lastCheckdatas[0];
                            hasFilesUpdate = remoteMd5.Equals(localMd5) == false;
                        }
                    }

                    remoteText = text;
                    isError = false;
                }

                break;
            }

            // The fallback is the catalog file under the local root. In this case remoteFileMd5
            // and hasFilesUpdate are not changed by this call.
            if (isError)
            {
                Debug.Log("catalog file load error -> read local catalog file content-----");
                catalogPath = localRootPath + remoteCatalogFileName;
                if (File.Exists(catalogPath))
                {
                    remoteText = System.IO.File.ReadAllText(catalogPath);
                    Debug.Log("read local catalog file content successed---------");
                }
            }

            // Covers both a failed fetch with no local copy and an empty response body. In the
            // second case the reported failure is the default "empty catalog".
            if (string.IsNullOrEmpty(remoteText))
            {
                LauncherCrashSight.FinalFailure("CoreCatalog", catalogFailure);
                loadErrorCallback?.Invoke("配置文件获取失败，请尝试重启客户端或联系客服");
            }
        }

        /// <summary>
        /// Each catalog line has the form name|md5|size; fields after the third are ignored. Lines
        /// with fewer fields are skipped.
        /// </summary>
        IEnumerator CheckChangeFiles()
        {
            // Removing carriage returns first lets the catalog use either CRLF or LF line endings.
            var lines = remoteText.Replace("\r", "").Split('\n');

            var willLoadFiles = new List<WillLoadRemoteFileInfo>();
            var len = lines.Length;

            var cacheKeyName = "TodayCache_Num";
            var lastCheckDay = MyPlayerPrefs.GetInt(cacheKeyName, 0);
            var dateTime = DateTime.UtcNow;
            // The UTC day count since the Unix epoch serves as a day stamp. It is saved after the
            // scan, so only the first scan of each day uses the slower yield rate.
            var totalDays = (int)(dateTime - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalDays;
            Debug.Log("totalDays->" + totalDays);

            var speed = lastCheckDay == totalDays ? 3 : 1;

            if (hasFilesUpdate)
            {
                speed *= 12;
            }
            else
            {
                speed *= 64;
            }

            for (int i = 0; i < len; i++)
            {
                if (Global.isQuitApp)
                    yield break;

                var line = lines[i];

                loadProgressCallback(i * 1.0f / len, "核心资源本地文件校验中（" + i + "/" + len + "）");
                if (i % speed == 0)
                    yield return null;

                if (!string.IsNullOrEmpty(line))
                {
                    var array = line.Split('|');
                    if (array.Length >= 3)
                    {
                        var md5 = array[1];
                        // size is rejected above long.MaxValue because it is later cast to long to
                        // compare with the downloaded length. It is also rejected when adding it
                        // would overflow the running totalBytes.
                        if (!ulong.TryParse(array[2], out var size)
                            || size > long.MaxValue
                            || size > ulong.MaxValue - totalBytes)
                        {
                            isLoadError = true;
                            loadErrorCallback?.Invoke("核心资源清单文件大小无效: " + array[0]);
                            yield break;
                        }
                        var fileName = array[0];
                        var localPath = localRootPath + fileName;
                        // Rejects catalog names that resolve outside the resource root, such as
                        // ones that climb with "..". Nothing is downloaded once one such line is
                        // found.
                        if (!IsUnderLocalRoot(localPath))
                        {
                            isLoadError = true;
                            loadErrorCallback?.Invoke("核心资源清单文件路径无效: " + array[0]);
                            yield break;
                        }

                        if (File.Exists(localPath))
                        {
                            // With an unchanged catalog, a file that exists is trusted without
                            // hashing. A missing file is still queued.
                            if (!hasFilesUpdate)
                                continue;

                            var localMd5 = MD5Util.GetFileMd5(localPath);
                            if (string.Equals(md5, localMd5, StringComparison.OrdinalIgnoreCase))
                                continue;
                        }

                        // Both branches build the same URL: the root, the file name with spaces
                        // escaped as %20, then an underscore and the md5.
                        var remotePath = "";
                        if (Global.IsDebug || Global.IsDebugYoo || Global.IsDebugYunYing)
                        {
                            remotePath = remoteRootPath + fileName.Replace(" ", "%20");
                            remotePath = remotePath + "_" + md5;
                        }
                        else
                        {
                            remotePath = remoteRootPath + fileName.Replace(" ", "%20");
                            remotePath = remotePath + "_" + md5;
                        }
                        willLoadFiles.Add(new WillLoadRemoteFileInfo(localPath, remotePath, md5, size));
                        totalBytes += size;
                    }
                }
            }
            Debug.Log("--------6--------:");
            loadProgressCallback(1f, "核心资源本地文件校验中（" + len + "/" + len + "）");
            MyPlayerPrefs.SetInt(cacheKeyName, totalDays);
            // Waits for half the last frame's duration before the download phase begins.
            yield return new WaitForSeconds(Time.deltaTime * 0.5f);

            totalCount = willLoadFiles.Count;
            completeCount = 0;

            if (totalCount > 0)
            {
                // Free space must cover all queued bytes plus the reserve. The sum is done in
                // decimal so adding the reserve cannot overflow ulong.
                var spaceError = DiskSpaceHelper.GetWriteSpaceError(localRootPath, (decimal)totalBytes + DiskSpaceHelper.MinimumWriteReserve, "核心资源更新");
                if (spaceError != null)
                {
                    isLoadError = true;
                    loadErrorCallback?.Invoke(spaceError);
                    yield break;
                }
                loadProgressCallback(0f, "核心资源文件下载中(" + completeCount + "/" + totalCount + ")");
            }

            // Task fan-out limited by maxLoadCount
            while (completeCount + errorCount < totalCount)
            {
                if (Global.isQuitApp)
                    yield break;

                // Start new tasks up to concurrency limit
                for (int slot = loadingCount; slot < maxLoadCount; slot++)
                {
                    if (willLoadFiles.Count == 0)
                        break;
                    var info = willLoadFiles[0];
                    willLoadFiles.RemoveAt(0);
                    StartCoroutine(LoadRemoteFile(info));
                }

                // A download that gave up sets isLoadError. The loop reports it here on the next
                // pass and stops waiting for the remaining downloads.
                if (isLoadError && loadErrorCallback != null)
                {
                    loadErrorCallback.Invoke("部分文件更新失败，请尝试重启客户端或联系客服");
                    yield break;
                }

                yield return null;
                var currentProcessBytes = loadedBytes + downloadingBytes;
                // Progress is measured by bytes and capped below 1 until the loop ends. For
                // example, 50 MB finished plus 10 MB in flight out of 200 MB gives 0.3.
                var progress = totalBytes > 0 ? Mathf.Min(0.99f, currentProcessBytes * 1f / totalBytes) : completeCount * 1f / totalCount;
                loadProgressCallback(progress, string.Format("已下载：({0}/{1}) {2}/{3}", completeCount, totalCount, MathUtil.ByteToString(currentProcessBytes), MathUtil.ByteToString(totalBytes)));
            }

            Debug.Log("complete check and load resource（totalCount->" + totalCount + ">errorCount: " + errorCount);

            if (totalCount > 0)
            {
                loadProgressCallback(1f, "核心资源文件下载中(" + completeCount + "/" + totalCount + ")");
            }
            yield return new WaitForSeconds(0.2f);

            if (errorCount > 0 && loadErrorCallback != null)
            {
                loadErrorCallback.Invoke("部分文件更新失败，请尝试重启客户端或联系客服");
                yield break;
            }
            //local Md5 write
            if (completeCount >= totalCount)
            {
                IOHelper.WriteFileReset(lastCheckMd5CacheFile, remoteFileMd5, 1);
            }

        }

        /// <summary>
        /// Normalizes both paths and adds a trailing separator to the root so that a sibling such
        /// as "res2" does not match the root "res". The path must be strictly longer than the root,
        /// and any path that GetFullPath rejects counts as outside.
        /// </summary>
        private bool IsUnderLocalRoot(string path)
        {
            try
            {
                var root = Path.GetFullPath(localRootPath);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads one file with retries and updates the shared counters. On success it
        /// increments completeCount; after the final failed attempt it increments errorCount and
        /// sets isLoadError. On quit it only releases its slot.
        /// </summary>
        IEnumerator LoadRemoteFile(WillLoadRemoteFileInfo info)
        {
            loadingCount++;
            var isSuccess = false;

            for (int retried = 1; retried <= retryCount; retried++)
            {
                if (Global.isQuitApp)
                    yield break;

                var url = info.remoteFile + "?" + Global.GetTotalSeconds().ToString();
                using (var request = UnityWebRequest.Get(url))
                {
                    Debug.Log($"[CoreDownload] 开始 attempt={retried}/{retryCount} url={url} local={info.localFile}");
                    // The request is not yielded on; the loop below polls it each frame so that
                    // in-flight bytes and idle time can be tracked.
                    request.SendWebRequest();

                    var lastBytes = 0UL;
                    var lastProgressTime = Time.realtimeSinceStartup;
                    var lastLogTime = lastProgressTime;
                    var timedOut = false;
                    while (!request.isDone)
                    {
                        if (Global.isQuitApp)
                        {
                            request.Abort();
                            downloadingBytes -= lastBytes;
                            loadingCount--;
                            yield break;
                        }

                        var now = Time.realtimeSinceStartup;
                        if (request.downloadedBytes != lastBytes)
                        {
                            // Only the change since the last poll is added, so downloadingBytes
                            // stays the sum of all live requests' received bytes.
                            downloadingBytes = downloadingBytes - lastBytes + request.downloadedBytes;
                            lastBytes = request.downloadedBytes;
                            lastProgressTime = now;
                        }

                        if (now - lastLogTime >= 10f)
                        {
                            Debug.Log($"[CoreDownload] 下载中 bytes={lastBytes} http={request.responseCode} idle={now - lastProgressTime:F1}s url={url}");
                            lastLogTime = now;
                        }

                        // The timeout is measured from the last time the byte count changed, not
                        // from the start, so slow but steady downloads are not cut off.
                        if (now - lastProgressTime >= downloadIdleTimeout)
                        {
                            timedOut = true;
                            request.Abort();
                            break;
                        }

                        yield return null;
                    }

                    // Removes this attempt's bytes from the in-flight total before the retry,
                    // failure or success handling.
                    downloadingBytes -= lastBytes;
                    if (timedOut || !request.isDone || !string.IsNullOrEmpty(request.error))
                    {
                        Debug.LogWarning($"[CoreDownload] 下载失败 attempt={retried}/{retryCount} http={request.responseCode} error={request.error} idleTimeout={timedOut} bytes={request.downloadedBytes} url={url}");
                        if (retried == retryCount)
                        {
                            Diagnostics.LauncherCrashSight.FinalFailure(
                                "CoreDownload", $"{Path.GetFileName(info.localFile)} attempt={retried} HTTP {request.responseCode}: {request.error}");
                            isLoadError = true;
                            break;
                        }
                        yield return new WaitForSeconds(1);
                        continue;
                    }

                    var localFile = info.localFile;
                    string failure = null;
                    try
                    {
                        byte[] data = request.downloadHandler.data;
                        // The data must match both the catalog size and the md5, compared
                        // case-insensitively, before anything is written.
                        if (data.Length != (long)info.size
                            || !string.Equals(MD5Util.GetMd5String(data, downcase: true), info.md5, StringComparison.OrdinalIgnoreCase))
                        {
                            // Throwing sends a mismatch into the same catch and retry path as a
                            // failed write.
                            throw new InvalidDataException("下载内容与 catalog 的大小或 MD5 不符");
                        }

                        IOHelper.WriteFileAtomically(localFile, stream =>
                        {
                            stream.Write(data, 0, data.Length);
                        });
                    }
                    catch (Exception e)
                    {
                        failure = e.Message;
                    }

                    if (failure != null)
                    {
                        Debug.LogWarning($"保存失败({retried}次): {failure}");
                        if (retried == retryCount)
                        {
                            Diagnostics.LauncherCrashSight.FinalFailure(
                                "CoreSave", $"{Path.GetFileName(localFile)} attempt={retried}: {failure}");
                            isLoadError = true;
                            break;
                        }
                        yield return new WaitForSeconds(1);
                        continue;
                    }

                    // loadingCount is released here on success and in the block below on failure,
                    // so each coroutine frees its slot once.
                    completeCount++;
                    loadingCount--;
                    isSuccess = true;
                    loadedBytes += request.downloadedBytes;
                    Debug.Log($"[CoreDownload] 完成 bytes={request.downloadedBytes} local={localFile}");
                    break;
                }
            }

            if (!isSuccess)
            {
                loadingCount--;
                errorCount++;
            }
        }

        //检查32位平台的dll
        void Check32BitDll()
        {
            // On 32-bit builds, every file under the resource root whose name contains "_x86." is
            // renamed by replacing that marker with ".". For example, "foo_x86.dll" becomes
            // "foo.dll", replacing any existing file of that name.
            var LocalPath = Global.GetReourceRoot();
            var suffix = "_x86.";

            if (Global.Is64Bit) //64位，无需rename
                return;

            var errorMsg = "必要文件缺失，请重新下载游戏或联系客服";

            try
            {
                var all = Directory.GetFiles(LocalPath, "*" + suffix + "*", SearchOption.AllDirectories);
                foreach (var one in all)
                {
                    // GetFiles already returns full paths, and Path.Combine returns the second
                    // argument unchanged when it is rooted.
                    var localFilePath = Path.Combine(LocalPath, one);

                    if (!File.Exists(localFilePath))
                    {
                        AlertPanel.Show(errorMsg, (type) =>
                        {
                            if (type == AlertPanel.YES)
                            {
                                Global.OpenCustomerServiceAgent();
                                Application.Quit();
                            }
                        }, false);

                        continue;
                    }

                    var destPath = localFilePath.Replace(suffix, ".");
                    RenameFile(localFilePath, destPath);
                }
            }
            catch (Exception ex)
            {
                // Any exception during the scan or a rename stops the remaining renames and shows
                // the alert.
                Debug.LogError("32位dll重命名失败:" + ex.Message);
                AlertPanel.Show(errorMsg, (type) =>
                {
                    if (type == AlertPanel.YES)
                    {
                        Global.OpenCustomerServiceAgent();
                        Application.Quit();
                    }
                }, false);
            }
        }

        public void RenameFile(string sourcePath, string destPath)
        {
            if (!System.IO.File.Exists(sourcePath))
                return;

            // The existing target is deleted first because File.Move throws when the destination
            // already exists.
            if (File.Exists(destPath))
                File.Delete(destPath);

            File.Move(sourcePath, destPath);
        }
        /// <summary>
        /// Unlike RenameFile, this keeps the source and copies it over the target. The copy is
        /// skipped when both files already have the same md5.
        /// </summary>
        private void CopyAndRenameFile(string sourcePath, string destPath)
        {
            if (!System.IO.File.Exists(sourcePath))
                return;

            //如果目标文件已存在且MD5符合，则不用替换 ,本地文件不比远程文件旧
            if (File.Exists(destPath))
            {
                var sourceMd5 = MD5Util.GetFileMd5(sourcePath);
                var destMd5 = MD5Util.GetFileMd5(destPath);
                if (sourceMd5 == destMd5)
                {
                    return;
                }
            }

            File.Copy(sourcePath, destPath, true);
        }

        void UnityDefaultResourcesHandler()
        {
            try
            {
                // Copies the resource file with a hyphenated name to the same name spelled with
                // spaces. If this fails, the exception is only logged and startup still completes.
                var sourcePath = localRootPath + "Catchfish_Data/Resources/unity-default-resources";
                var destPath = localRootPath + "Catchfish_Data/Resources/unity default resources";

                CopyAndRenameFile(sourcePath, destPath);
            }
            catch (Exception ex)
            {
                Debug.LogError("丢失unity default resources文件:" + ex.Message);
            }
        }
        #endregion
    }
}
