// Stand-in for YooAsset's asynchronous operations: package initialisation, remote version and
// manifest requests and the bundle downloader. An operation is advanced each time a coroutine
// waiting on it asks whether to keep waiting; HTTP goes through UnityWebRequest.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace YooAsset
{
    /// <summary>
    /// Imitates YooAsset's operations as CustomYieldInstructions stepped by the waiting coroutine.
    /// Each poll of keepWaiting resumes the operation's Run iterator until it yields null, hands
    /// back an unfinished AsyncOperation to wait on, ends, or calls Fail; an exception also fails
    /// it. The version and manifest requests fetch text from the package's remote url. The
    /// downloader fetches each bundle with retries, checks its size and md5, and stores it in the
    /// cache through a temporary file.
    /// </summary>
    public enum EOperationStatus
    {
        None,
        Processing,
        Succeed,
        Failed,
    }

    public abstract class YooOperation : CustomYieldInstruction
    {
        IEnumerator body;
        AsyncOperation waiting;

        public EOperationStatus Status { get; private set; }
        public string Error { get; private set; }
        public override bool keepWaiting => Advance();

        protected void Begin()
        {
            Status = EOperationStatus.Processing;
            body = Run();
        }

        /// <summary>Yields null (next poll) or an AsyncOperation to wait on; Fail ends it.</summary>
        protected abstract IEnumerator Run();

        protected void Fail(string error)
        {
            Error = error;
            Status = EOperationStatus.Failed;
        }

        bool Advance()
        {
            while (Status == EOperationStatus.Processing)
            {
                if (waiting != null && !waiting.isDone)
                {
                    return true;
                }
                waiting = null;
                try
                {
                    if (!body.MoveNext())
                    {
                        if (Status == EOperationStatus.Processing)
                        {
                            Status = EOperationStatus.Succeed;
                        }
                        break;
                    }
                }
                catch (Exception e)
                {
                    Fail(e.Message);
                    break;
                }
                waiting = body.Current as AsyncOperation;
                if (waiting == null)
                {
                    return Status == EOperationStatus.Processing;
                }
            }
            return false;
        }

        /// <summary>GETs the url and hands the body's text to read; an HTTP failure fails the operation.</summary>
        protected IEnumerator Fetch(string url, Action<string> read)
        {
            using (var request = UnityWebRequest.Get(url))
            {
                yield return request.SendWebRequest();
                string error = Fault(request, url);
                if (error != null)
                {
                    Fail(error);
                    yield break;
                }
                read(request.downloadHandler.text);
            }
        }

        internal static string Fault(UnityWebRequest request, string url)
        {
            return request.result == UnityWebRequest.Result.Success ? null : url + ": " + request.error;
        }
    }

    public class InitializationOperation : YooOperation
    {
        readonly ResourcePackage package;
        readonly HostPlayModeParameters parameters;

        internal InitializationOperation(ResourcePackage package, HostPlayModeParameters parameters)
        {
            this.package = package;
            this.parameters = parameters;
            Begin();
        }

        protected override IEnumerator Run()
        {
            package.Parameters = parameters;
            yield break;
        }
    }

    public class RequestPackageVersionOperation : YooOperation
    {
        readonly ResourcePackage package;

        internal RequestPackageVersionOperation(ResourcePackage package)
        {
            this.package = package;
            Begin();
        }

        public string PackageVersion { get; private set; }

        protected override IEnumerator Run()
        {
            return Fetch(package.RemoteUrl(package.PackageName + ".version"), text => PackageVersion = text.Trim());
        }
    }

    public class UpdatePackageManifestOperation : YooOperation
    {
        readonly ResourcePackage package;
        readonly string version;

        internal UpdatePackageManifestOperation(ResourcePackage package, string version)
        {
            this.package = package;
            this.version = version;
            Begin();
        }

        protected override IEnumerator Run()
        {
            string url = package.RemoteUrl(package.PackageName + "_" + version + ".json");
            return Fetch(url, text =>
            {
                var manifest = JsonUtility.FromJson<PackageManifest>(text);
                if (manifest?.bundles == null)
                {
                    Fail(url + ": no bundle list");
                }
                else
                {
                    package.Manifest = manifest;
                }
            });
        }
    }

    public class ResourceDownloaderOperation : YooOperation
    {
        readonly ResourcePackage package;
        readonly List<BundleInfo> bundles;
        readonly int failedTryAgain;

        internal ResourceDownloaderOperation(ResourcePackage package, List<BundleInfo> bundles, int failedTryAgain)
        {
            this.package = package;
            this.bundles = bundles;
            this.failedTryAgain = failedTryAgain;
            TotalDownloadBytes = bundles.Sum(bundle => bundle.size);
        }

        public int TotalDownloadCount => bundles.Count;
        public long TotalDownloadBytes { get; }
        public int CurrentDownloadCount { get; private set; }
        public long CurrentDownloadBytes { get; private set; }
        /// <summary>Called as the downloaded byte count grows and after each bundle.</summary>
        public Action OnDownloadProgress;

        public void BeginDownload()
        {
            Begin();
        }

        internal static bool IsCached(ResourcePackage package, BundleInfo bundle)
        {
            string path = package.CachePath(bundle.name);
            return File.Exists(path) && Matches(bundle, File.ReadAllBytes(path));
        }

        /// <summary>Whether the data has the bundle's size and md5.</summary>
        static bool Matches(BundleInfo bundle, byte[] data)
        {
            if (data.Length != bundle.size)
            {
                return false;
            }
            using (var md5 = MD5.Create())
            {
                string hash = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
                return hash.Equals(bundle.md5, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Bundles are fetched one after another, each with up to failedTryAgain retries;
        /// YooAsset's downloader runs several downloads at once.
        /// </summary>
        protected override IEnumerator Run()
        {
            long finishedBytes = 0;
            string failures = null;
            foreach (var bundle in bundles)
            {
                string error = null;
                for (int attempt = 0; attempt <= failedTryAgain; attempt++)
                {
                    string url = package.RemoteUrl(bundle.name);
                    using (var request = UnityWebRequest.Get(url))
                    {
                        var wait = request.SendWebRequest();
                        while (!wait.isDone)
                        {
                            CurrentDownloadBytes = finishedBytes + Math.Min((long)request.downloadedBytes, bundle.size);
                            OnDownloadProgress?.Invoke();
                            yield return null;
                        }
                        error = Fault(request, url) ?? Store(bundle, request.downloadHandler.data);
                    }
                    if (error == null)
                    {
                        break;
                    }
                    Debug.LogWarning($"[YooAsset] {package.PackageName} attempt {attempt + 1} failed: {error}");
                }
                if (error == null)
                {
                    CurrentDownloadCount++;
                    finishedBytes += bundle.size;
                }
                else
                {
                    failures = failures == null ? error : failures + "; " + error;
                }
                CurrentDownloadBytes = finishedBytes;
                OnDownloadProgress?.Invoke();
            }
            if (failures != null)
            {
                Fail(failures);
            }
        }

        /// <summary>Checks size and md5, then writes the bundle into the cache; null on success.</summary>
        string Store(BundleInfo bundle, byte[] data)
        {
            if (!Matches(bundle, data))
            {
                return $"{bundle.name}: {data.Length} bytes do not match the manifest's size {bundle.size} and md5";
            }
            string path = package.CachePath(bundle.name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Written under ".tmp" first, so an interrupted write is never a bundle file.
            File.WriteAllBytes(path + ".tmp", data);
            File.Delete(path);
            File.Move(path + ".tmp", path);
            return null;
        }
    }
}
