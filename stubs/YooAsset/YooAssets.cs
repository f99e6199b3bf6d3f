// Stand-in for the YooAsset resource system: the entry point, a package in host play mode and
// its remote manifest. Only what the launcher's YooAssetInit calls.
//
// Remote layout of a package (RemoteAddress is the package's folder on the server):
//   <RemoteAddress>/<package>.version            plain text: the package version, e.g. "v1"
//   <RemoteAddress>/<package>_<version>.json     the manifest (plain JSON, below)
//   <RemoteAddress>/<bundle name>                each bundle file ("/" in a name means a subfolder)
// Manifest:
//   {"bundles":[{"name":"room_a.bundle","md5":"<32 hex digits>","size":1234,"tags":["newroom"]}]}
// Cache: <CacheRoot>/<bundle name>; a bundle counts as cached when the file there has the
// manifest's size and md5.
using System;
using System.Collections.Generic;

namespace YooAsset
{
    public static class YooAssets
    {
        public static void Initialize()
        {
        }

        /// <summary>A new package of that name.</summary>
        public static ResourcePackage CreatePackage(string packageName)
        {
            return new ResourcePackage(packageName);
        }
    }

    public class HostPlayModeParameters
    {
        /// <summary>URL of the package's folder on the server.</summary>
        public string RemoteAddress;
        /// <summary>Local folder holding the package's downloaded bundles.</summary>
        public string CacheRoot;
    }

    public class ResourcePackage
    {
        internal HostPlayModeParameters Parameters;
        internal PackageManifest Manifest;

        internal ResourcePackage(string packageName)
        {
            PackageName = packageName;
        }

        internal string PackageName { get; }

        public InitializationOperation InitializeAsync(HostPlayModeParameters parameters)
        {
            return new InitializationOperation(this, parameters);
        }

        public RequestPackageVersionOperation RequestPackageVersionAsync()
        {
            return new RequestPackageVersionOperation(this);
        }

        public UpdatePackageManifestOperation UpdatePackageManifestAsync(string packageVersion)
        {
            return new UpdatePackageManifestOperation(this, packageVersion);
        }

        /// <summary>
        /// A downloader for the manifest's bundles carrying any of the tags and not yet cached,
        /// in tag order (bundles of the first tag first). Each bundle is tried up to
        /// 1 + failedTryAgain times.
        /// </summary>
        public ResourceDownloaderOperation CreateResourceDownloader(string[] tags, int failedTryAgain)
        {
            var list = new List<BundleInfo>();
            foreach (var tag in tags)
            {
                foreach (var bundle in Manifest.bundles)
                {
                    if (!list.Contains(bundle) && bundle.tags != null && Array.IndexOf(bundle.tags, tag) >= 0
                        && !ResourceDownloaderOperation.IsCached(this, bundle))
                    {
                        list.Add(bundle);
                    }
                }
            }
            return new ResourceDownloaderOperation(this, list, failedTryAgain);
        }

        internal string RemoteUrl(string file)
        {
            return Parameters.RemoteAddress + "/" + file;
        }

        internal string CachePath(string bundleName)
        {
            return System.IO.Path.Combine(Parameters.CacheRoot, bundleName);
        }
    }

    [Serializable]
    internal class PackageManifest
    {
        public BundleInfo[] bundles;
    }

    [Serializable]
    internal class BundleInfo
    {
        public string name;
        public string md5;
        public long size;
        public string[] tags;
    }
}
