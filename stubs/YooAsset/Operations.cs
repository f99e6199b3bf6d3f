// Stand-in for YooAsset's asynchronous operations: package initialisation, remote version and
// manifest requests and the bundle downloader. An operation is advanced each time a coroutine
// waiting on it asks whether to keep waiting; HTTP goes through UnityWebRequest.
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace YooAsset
{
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

        /// <summary>Sends a GET; after the yielded wait, the request holds the answer.</summary>
        internal static UnityWebRequest Get(string url, out AsyncOperation operation)
        {
            var request = UnityWebRequest.Get(url);
            operation = request.SendWebRequest();
            return request;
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
            if (string.IsNullOrEmpty(parameters.RemoteAddress) || string.IsNullOrEmpty(parameters.CacheRoot))
            {
                Fail("remote address and cache root are required");
                yield break;
            }
            Directory.CreateDirectory(parameters.CacheRoot);
            package.Parameters = parameters;
            package.Manifest = null;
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
            string url = package.RemoteUrl(package.PackageName + ".version");
            using (var request = Get(url + "?t=" + DateTime.UtcNow.Ticks, out var wait))
            {
                yield return wait;
                string error = Fault(request, url);
                string version = error == null ? request.downloadHandler.text.Trim() : null;
                if (error == null && version.Length == 0)
                {
                    error = url + ": empty version file";
                }
                if (error != null)
                {
                    Fail(error);
                    yield break;
                }
                PackageVersion = version;
            }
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
            using (var request = Get(url, out var wait))
            {
                yield return wait;
                string error = Fault(request, url);
                if (error != null)
                {
                    Fail(error);
                    yield break;
                }
                var manifest = JsonUtility.FromJson<PackageManifest>(request.downloadHandler.text);
                if (manifest?.bundles == null)
                {
                    Fail(url + ": no bundle list");
                    yield break;
                }
                package.Manifest = manifest;
            }
        }
    }

    public class ResourceDownloaderOperation : YooOperation
    {
        readonly ResourcePackage package;
        readonly System.Collections.Generic.List<BundleInfo> bundles;
        readonly int failedTryAgain;
        long finishedBytes;

        internal ResourceDownloaderOperation(ResourcePackage package, System.Collections.Generic.List<BundleInfo> bundles, int failedTryAgain)
        {
            this.package = package;
            this.bundles = bundles;
            this.failedTryAgain = Math.Max(0, failedTryAgain);
            foreach (var bundle in bundles)
            {
                TotalDownloadBytes += bundle.size;
            }
        }

        public int TotalDownloadCount => bundles.Count;
        public long TotalDownloadBytes { get; }
        public int CurrentDownloadCount { get; private set; }
        public long CurrentDownloadBytes { get; private set; }
        /// <summary>Called as the downloaded byte count grows and after each bundle.</summary>
        public Action OnDownloadProgress;

        public void BeginDownload()
        {
            if (Status == EOperationStatus.None)
            {
                Begin();
            }
        }

        internal static bool IsCached(ResourcePackage package, BundleInfo bundle)
        {
            var file = new FileInfo(package.CachePath(bundle.name));
            return file.Exists && file.Length == bundle.size
                && Md5(File.ReadAllBytes(file.FullName)).Equals(bundle.md5, StringComparison.OrdinalIgnoreCase);
        }

        static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        protected override IEnumerator Run()
        {
            string failures = null;
            foreach (var bundle in bundles)
            {
                string error = null;
                for (int attempt = 0; attempt <= failedTryAgain; attempt++)
                {
                    string url = package.RemoteUrl(bundle.name);
                    using (var request = Get(url, out var wait))
                    {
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
            if (data == null || data.Length != bundle.size)
            {
                return $"{bundle.name}: size {data?.Length ?? 0}, expected {bundle.size}";
            }
            if (!Md5(data).Equals(bundle.md5, StringComparison.OrdinalIgnoreCase))
            {
                return $"{bundle.name}: md5 mismatch";
            }
            string path = package.CachePath(bundle.name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
            return null;
        }
    }
}
