/*
 * Downloads one file to disk as a Unity coroutine while publishing progress through static fields
 * and a progress callback. Load resets the shared counters and obtains the expected size, either
 * from the caller or from a HEAD request. It then makes up to five GET attempts, polling each
 * frame through UpdateDownloadInfo. An attempt is accepted only when the request succeeded and the
 * saved file has exactly the expected length. Errors reach the caller only through the error
 * callback, either on a failed HEAD or after the fifth failed attempt. The counters and callbacks
 * are static, so a second concurrent Load overwrites the first one's state.
 */
using Framework.Util;
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace RalroNor
{
    public class LoadFile
    {
        /// <summary>
        /// Progress fraction from 0 to 1, reset to 0 when a download starts.
        /// </summary>
        public static float downloadProgress = 1;
        public static ulong downloadedBytes = 1;
        public static ulong lastDownloadBytes = 1;
        public static string downloadSpeed = "0MB";
        public static string planDownloadTime = "";
        public static long totalLength = 1;
        public static string totalStr = "";
        /// <summary>
        /// Set true at the start of Load and cleared only on a verified success, so a quit or a
        /// failure leaves it true.
        /// </summary>
        public static bool isLoadError = false;
        /// <summary>
        /// The realtimeSinceStartup value of the last speed sample, shared across downloads.
        /// </summary>
        private static float speedTime = 0;
        private static InstallerEventDelegate.LoadProgress loadProgressCallback;
        private static InstallerEventDelegate.LoadError loadErrorCallback;

        public static IEnumerator Load(string url, string saveFilePath, InstallerEventDelegate.LoadProgress loadProgress, InstallerEventDelegate.LoadError loadError, long fileTotalSize = 0)
        {
            loadProgressCallback = loadProgress;
            loadErrorCallback = loadError;
            isLoadError = true;
            // Seconds since the Unix epoch, used only to make the query string differ between
            // calls.
            double timestamp = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds;
            string statUrl = url;
            // A URL with a query keeps it for the download, but the size request uses the URL
            // without the query. A URL without one gets a "?v<seconds>" suffix for the download,
            // while the HEAD uses the bare URL.
            if (url.Contains("?"))
            {
                statUrl = url.Substring(0, url.IndexOf("?"));
            }
            else
            {
                url = url + "?v" + timestamp;
            }
            Debug.Log("LoadFile->Load-> url=" + url);

            lastDownloadBytes = 0;
            downloadProgress = 0;
            downloadedBytes = 0L;
            downloadSpeed = "0MB";
            planDownloadTime = "";
            totalLength = fileTotalSize;

            // A caller-supplied size of 0 means unknown, so it is fetched from Content-Length. A
            // missing, unparsable or non-positive header aborts without downloading.
            if (fileTotalSize == 0)
            {
                using (UnityWebRequest head = UnityWebRequest.Head(statUrl))
                {
                    yield return head.SendWebRequest();
                    if (!string.IsNullOrEmpty(head.error))
                    {
                        Diagnostics.LauncherCrashSight.FinalFailure("UpdateDownloadHead", $"HTTP {head.responseCode}: {head.error}");
                        loadErrorCallback?.Invoke("获取更新包大小失败，请检查网络后重试");
                        yield break;
                    }

                    // TryParse writes totalLength even on failure, so the shared value is 0 in
                    // that case.
                    if (!long.TryParse(head.GetResponseHeader("Content-Length"), out totalLength) || totalLength <= 0)
                    {
                        Diagnostics.LauncherCrashSight.FinalFailure("UpdateDownloadHead", "Invalid Content-Length");
                        loadErrorCallback?.Invoke("获取更新包大小失败，请检查网络后重试");
                        yield break;
                    }
                }
            }

            totalStr = MathUtil.ByteToString((ulong)totalLength);
            // Every attempt writes to the same path, and failures in attempts 1 to 4 are retried
            // without being reported.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                string failure = null;
                lastDownloadBytes = 0;
                using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
                {
                    try
                    {
                        // Exceptions thrown while setting up or starting the request are caught
                        // and count as a failed attempt.
                        webRequest.downloadHandler = new DownloadHandlerFile(saveFilePath);
                        webRequest.SendWebRequest();
                    }
                    catch (Exception e)
                    {
                        failure = e.Message;
                    }

                    if (failure == null)
                    {
                        while (!webRequest.isDone)
                        {
                            // Quitting the app ends the coroutine at once; neither callback fires
                            // and isLoadError stays true.
                            if (Global.isQuitApp)
                            {
                                yield break;
                            }

                            UpdateDownloadInfo((long)webRequest.downloadedBytes, totalLength);
                            yield return null;
                        }

                        if (webRequest.result != UnityWebRequest.Result.Success)
                        {
                            failure = $"HTTP {webRequest.responseCode}: {webRequest.error}";
                        }
                    }
                }

                if (Global.isQuitApp)
                {
                    break;
                }

                if (failure == null)
                {
                    try
                    {
                        // A completed request still fails if the saved size differs from the
                        // expected total, e.g. 1000 bytes expected and 998 saved.
                        long savedLength = new FileInfo(saveFilePath).Length;
                        if (savedLength != totalLength)
                        {
                            failure = $"expected {totalLength} bytes, saved {savedLength}";
                        }
                    }
                    catch (Exception exception)
                    {
                        failure = exception.Message;
                    }
                }

                if (failure == null)
                {
                    isLoadError = false;
                    // Forces the final progress report to 100%.
                    UpdateDownloadInfo(totalLength, totalLength);
                    break;
                }

                // Only after the last attempt is the failure logged and passed to the error
                // callback.
                if (attempt == 5)
                {
                    Diagnostics.LauncherCrashSight.FinalFailure("UpdateDownload", $"{Path.GetFileName(saveFilePath)} attempt={attempt}: {failure}");
                    loadErrorCallback?.Invoke("下载安装包或保存失败！请检查网络和安装目录权限");
                }
            }
        }

        private static void UpdateDownloadInfo(long currentSize, long totalSize)
        {
            // A zero total would divide by zero, so nothing is reported.
            if (totalSize == 0)
            {
                return;
            }

            downloadProgress = (float)currentSize / totalSize;
            downloadedBytes = (ulong)currentSize;
            // Speed and remaining time are re-estimated only when more than a second has passed
            // since the last sample.
            if (downloadedBytes > 0 && UnityEngine.Time.realtimeSinceStartup - speedTime > 1)
            {
                speedTime = UnityEngine.Time.realtimeSinceStartup;
                ulong diffBytes = (ulong)currentSize - lastDownloadBytes;
                if (diffBytes > 0)
                {
                    // Remaining seconds are the remaining bytes divided by the bytes gained in the
                    // sample. With 100 MB total, 40 MB done and 5 MB gained, the estimate is 12 s;
                    // integer division truncates.
                    long time = (totalSize - currentSize) / (long)diffBytes;
                    downloadSpeed = MathUtil.ByteToString((ulong)((float)diffBytes)) + "/s";
                    planDownloadTime = "预计需(" + time.ToString() + "s)";
                }
                lastDownloadBytes = downloadedBytes;
            }
            // At or past the total, the estimate is pinned to zero seconds.
            if (currentSize >= totalSize)
            {
                planDownloadTime = "预计需(0s)";
                lastDownloadBytes = downloadedBytes;
            }
            // The amount shown is lastDownloadBytes, which is refreshed only with each speed
            // sample or at completion.
            UpdateProgressCallback(downloadProgress, "已下载：" + MathUtil.ByteToString(lastDownloadBytes) + "/" + totalStr + "  下载速度" + downloadSpeed + "   " + planDownloadTime);
        }

        private static void UpdateProgressCallback(float percent, string tips)
        {
            if (loadProgressCallback != null)
            {
                loadProgressCallback(percent, tips);
            }
        }

    }
}
