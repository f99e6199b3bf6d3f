/*
 * Initializes YooAsset, then downloads tagged bundles in two passes. First every module is
 * initialized, versioned and given a manifest so the combined size is known. Then each module's
 * downloader runs in turn, with progress measured against that total. StartDownload runs the work
 * as a coroutine on GameManager's behaviour, and Init has to be called before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using YooAsset;
using Debug = UnityEngine.Debug;

namespace RalroNor
{
    /// <summary>
    /// Downloads the recommended package at launch. Each module of AppUpdate.moduleNameArray is a
    /// YooAsset package at Global.GetRemoteUpdateURL()/&lt;module&gt;/ whose bundles tagged with
    /// AppUpdate's labels (new-room labels first, then the others) are downloaded into
    /// &lt;resource root&gt;/Catchfish_Data/yoo/&lt;module&gt;. A failing module is logged and skipped.
    /// </summary>
    public class YooAssetInit
    {
        /// <summary>
        /// Passed along with the tag list when creating each module's downloader.
        /// </summary>
        const int FailedTryAgain = 2;

        public static YooAssetInit Instance { get; } = new YooAssetInit();

        public void Init()
        {
            YooAssets.Initialize();
        }

        public void StartDownload(InstallerEventDelegate.LoadProgress loadProgress, InstallerEventDelegate.LoadCompeted loadCompeted)
        {
            GameManager.Instance.Behaviour.StartCoroutine(RunGuarded(loadProgress, loadCompeted));
        }

        /// <summary>Runs the download; an exception ends it with a log. Completion runs once.</summary>
        IEnumerator RunGuarded(InstallerEventDelegate.LoadProgress loadProgress, InstallerEventDelegate.LoadCompeted loadCompeted)
        {
            // C# cannot yield inside a try that has a catch, so the inner enumerator is stepped by
            // hand. Only exceptions thrown by MoveNext are caught here.
            IEnumerator steps = Download(loadProgress);
            while (true)
            {
                try
                {
                    if (!steps.MoveNext())
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("[YooAssetInit] download stopped: " + e);
                    break;
                }
                // Yielding the inner Current lets Unity wait on each YooAsset operation as if
                // Download were run directly.
                yield return steps.Current;
            }
            // This runs after a normal finish and after a caught exception alike, so the caller
            // always gets completion.
            loadCompeted?.Invoke();
        }

        IEnumerator Download(InstallerEventDelegate.LoadProgress loadProgress)
        {
            // The de-duplication keeps first-seen order: a tag in both a new-room list and an
            // other list stays in its new-room position.
            var tags = new List<string>();
            foreach (var list in new[] { AppUpdate.listNewRoomResLabel, AppUpdate.listNewRoomBundleLabel,
                AppUpdate.listOtherResLabel, AppUpdate.listOtherBundleLabel })
            {
                foreach (var tag in list)
                {
                    if (!tags.Contains(tag))
                    {
                        tags.Add(tag);
                    }
                }
            }
            string cacheRoot = Global.GetReourceRoot() + "/Catchfish_Data/yoo/";
            var downloaders = new List<ResourceDownloaderOperation>();
            var downloaderModules = new List<string>();
            long totalBytes = 0;
            int totalCount = 0;
            foreach (var module in AppUpdate.moduleNameArray)
            {
                // Progress drops back to 0 while each module is checked, since byte totals are not
                // known until every manifest is in.
                loadProgress?.Invoke(0, "正在检查推荐资源");
                var package = YooAssets.CreatePackage(module);
                var parameters = new HostPlayModeParameters
                {
                    RemoteAddress = Global.GetRemoteUpdateURL() + "/" + module,
                    CacheRoot = cacheRoot + module,
                };
                var init = package.InitializeAsync(parameters);
                yield return init;
                if (Failed(module, "initialize", init))
                {
                    continue;
                }
                var version = package.RequestPackageVersionAsync();
                yield return version;
                if (Failed(module, "version", version))
                {
                    continue;
                }
                var manifest = package.UpdatePackageManifestAsync(version.PackageVersion);
                yield return manifest;
                if (Failed(module, "manifest", manifest))
                {
                    continue;
                }
                var downloader = package.CreateResourceDownloader(tags.ToArray(), FailedTryAgain);
                Debug.Log($"[YooAssetInit] module={module} version={version.PackageVersion} to_download={downloader.TotalDownloadCount} bytes={downloader.TotalDownloadBytes}");
                // A count of zero means the cache already holds every tagged bundle, so the module
                // takes no part in the download pass or the totals.
                if (downloader.TotalDownloadCount > 0)
                {
                    downloaders.Add(downloader);
                    downloaderModules.Add(module);
                    totalBytes += downloader.TotalDownloadBytes;
                    totalCount += downloader.TotalDownloadCount;
                }
            }

            long doneBytes = 0;
            int doneCount = 0;
            for (int i = 0; i < downloaders.Count; i++)
            {
                var downloader = downloaders[i];
                // The lambda reads doneBytes and doneCount as they change, so it reports running
                // totals. With 300 bytes in total, 100 finished and 50 into the second downloader,
                // progress is (100+50)/300 = 0.5.
                downloader.OnDownloadProgress = () => loadProgress?.Invoke(
                    totalBytes > 0 ? (float)(doneBytes + downloader.CurrentDownloadBytes) / totalBytes : 1f,
                    $"正在下载推荐资源（{doneCount + downloader.CurrentDownloadCount}/{totalCount}）");
                downloader.BeginDownload();
                yield return downloader;
                // A failed download is only logged. Its full TotalDownloadBytes is still added, so
                // the bar advances past it, while doneCount adds only the files actually finished.
                Failed(downloaderModules[i], "download", downloader);
                doneBytes += downloader.TotalDownloadBytes;
                doneCount += downloader.CurrentDownloadCount;
            }
            // Reported even when some modules failed, since every failure has already been logged
            // and skipped.
            loadProgress?.Invoke(1f, "推荐资源已就绪");
        }

        /// <summary>
        /// Any status other than Succeed counts as a failure and logs the module, stage and
        /// YooAsset's error text.
        /// </summary>
        static bool Failed(string module, string stage, YooOperation operation)
        {
            if (operation.Status == EOperationStatus.Succeed)
            {
                return false;
            }
            Debug.LogError($"[YooAssetInit] module={module} stage={stage} error={operation.Error}");
            return true;
        }
    }
}
