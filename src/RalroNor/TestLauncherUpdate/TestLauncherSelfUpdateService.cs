/*
 * Runs a forced launcher self-update when the fixed test-channel update is enabled. Check is a
 * coroutine: it fetches a JSON update manifest with up to five attempts, validates it, and
 * compares its twelve-digit version with the local launch version. If an update is needed, it
 * waits for the player to confirm in an alert panel, downloads the installer to the resource root,
 * checks its size and SHA-256, then starts it and quits the application. Every failure path goes
 * through Fail, which clears the two static flags, logs an error code and passes a user message to
 * the loadError callback. Check resets the flags when it starts, so they describe only the latest
 * run.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Framework.Util;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace RalroNor.TestLauncherUpdate
{
    /// <summary>
    /// 测试渠道启动器自更新服务。
    /// </summary>
    public static class TestLauncherSelfUpdateService
    {
        /// <summary>
        /// A manifest whose schemaVersion differs from this value is rejected before any other
        /// field is checked.
        /// </summary>
        private const int ManifestSchemaVersion = 1;
        private const int DiagnosticsRevision = 2;
        private const string ExpectedChannel = "10000";
        private const string SourceId = "fixed_extraspare_https";
        private const string DownloadRoot = "https://updatetest.example/extraspare/download";
        private const string ManifestFileName = "launcher_update_10000.json";
        private const string PackagePrefix = "Lydr3dInstaller_Update_10000.exe";
        /// <summary>
        /// This is the local file name under the resource root. A leftover file at this path is
        /// deleted before each download.
        /// </summary>
        private const string LocalInstallerFileName = "Lydr3dInstaller_Update_10000.exe";
        /// <summary>
        /// Sets the number of manifest fetch attempts. With a one-second pause between attempts, a
        /// run where every attempt fails waits four times.
        /// </summary>
        private const int MaxRetryCount = 5;
        /// <summary>
        /// This per-request timeout, in seconds, applies only to the manifest request. The package
        /// download goes through LoadFile.Load and receives no timeout from here.
        /// </summary>
        private const int RequestTimeoutSeconds = 20;

        /// <summary>
        /// True when the launch may continue: the feature is off, the local version is current or
        /// newer, or the installer was started. Fail sets it back to false.
        /// </summary>
        public static bool CheckSucceeded { get; private set; }
        public static bool InstallerStarted { get; private set; }

        public static IEnumerator Check(InstallerEventDelegate.LoadProgress loadProgress, InstallerEventDelegate.LoadError loadError)
        {
            CheckSucceeded = false;
            InstallerStarted = false;

            Debug.Log("[TestLauncherUpdate] check " +
                      $"source={SourceId} diagnostics_revision={DiagnosticsRevision} " +
                      "local_version=" + NormalizeVersionForLog(Global.LaunchVersion));

            // With the fixed test update disabled, the check succeeds at once without any network
            // request.
            if (!Global.ShouldUseFixedTestLauncherSelfUpdate)
            {
                CheckSucceeded = true;
                yield break;
            }

            var totalWatch = Stopwatch.StartNew();
            TestLauncherUpdateManifest manifest = null;
            string lastErrorCode = "manifest_request_failed";

            for (int attempt = 1; attempt <= MaxRetryCount; attempt++)
            {
                // A fresh UTC tick count in the ts query parameter gives every attempt a distinct
                // URL. A cache keyed on the URL therefore cannot return an earlier response.
                string manifestUrl = DownloadRoot + "/" + ManifestFileName + "?ts=" + GetCacheBuster();
                using (UnityWebRequest request = UnityWebRequest.Get(manifestUrl))
                {
                    request.timeout = RequestTimeoutSeconds;
                    // The coroutine resumes once the request finishes or times out. The using
                    // block disposes the request on every path, including the break on success.
                    yield return request.SendWebRequest();

                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        lastErrorCode = "manifest_http_failed";
                        Debug.LogWarning("[TestLauncherUpdate] manifest " +
                                         $"source={SourceId} result=retry attempt={attempt}/{MaxRetryCount} " +
                                         $"http={request.responseCode} error_code={lastErrorCode}");
                    }
                    else if (!TryParseAndValidateManifest(request.downloadHandler.text, out manifest, out lastErrorCode))
                    {
                        Debug.LogWarning("[TestLauncherUpdate] manifest " +
                                         $"source={SourceId} result=retry attempt={attempt}/{MaxRetryCount} " +
                                         $"http={request.responseCode} error_code={lastErrorCode}");
                    }
                    else
                    {
                        Debug.Log("[TestLauncherUpdate] manifest " +
                                  $"source={SourceId} result=ok attempt={attempt}/{MaxRetryCount} " +
                                  $"remote_version={manifest.version} " +
                                  $"declared_bytes={manifest.size}");
                        break;
                    }
                }

                // The pause runs only between attempts. It is skipped after the last attempt and
                // after a success, because break leaves the loop first.
                if (attempt < MaxRetryCount)
                    yield return new WaitForSeconds(1);
            }

            if (manifest == null)
            {
                Fail(loadError, "测试 Launcher 更新清单获取失败，请检查网络后重启。", lastErrorCode, totalWatch.ElapsedMilliseconds);
                yield break;
            }

            if (!TryCompareVersions(Global.LaunchVersion, manifest.version, out int comparison, out lastErrorCode))
            {
                Fail(loadError, "本地 Launcher 版本信息异常，请重新安装最新测试 Launcher。", lastErrorCode, totalWatch.ElapsedMilliseconds);
                yield break;
            }

            // Zero or positive means the local version is equal or newer, so an older remote
            // version never causes a downgrade.
            if (comparison >= 0)
            {
                CheckSucceeded = true;
                Debug.Log("[TestLauncherUpdate] decision " +
                          $"source={SourceId} result=current local_version={NormalizeVersionForLog(Global.LaunchVersion)} " +
                          $"remote_version={manifest.version} elapsed_ms={totalWatch.ElapsedMilliseconds}");
                yield break;
            }

            // waitType 0 means no answer yet, 1 the YES button, and 2 any other answer. The loop
            // below yields one frame at a time until the panel callback sets it.
            int waitType = 0;
            string sizeText = MathUtil.ByteToString((ulong)manifest.size);
            AlertPanel.Show($"检测到测试 Launcher 有{sizeText}内容更新，下载完成后将会自动安装并重启程序!", (int type) =>
            {
                waitType = type == AlertPanel.YES ? 1 : 2;
            }, false);

            while (waitType == 0)
                yield return null;

            if (waitType != 1)
            {
                Fail(loadError, "测试 Launcher 强制更新确认失败，请重启后重试。", "update_confirmation_failed", totalWatch.ElapsedMilliseconds);
                yield break;
            }

            // The leftover installer is removed first because the download check below only tests
            // that the file exists, and an old file could pass that test. If the delete throws,
            // the update stops instead of downloading over the file.
            string saveFile = Path.Combine(Global.GetReourceRoot(), LocalInstallerFileName);
            try
            {
                if (File.Exists(saveFile))
                    File.Delete(saveFile);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[TestLauncherUpdate] cleanup " +
                                 "result=failed error_code=local_package_delete_failed " +
                                 $"exception={ex.GetType().Name}");
                Fail(loadError, "旧的 Launcher 更新文件无法替换，请关闭占用程序后重试。", "local_package_delete_failed", totalWatch.ElapsedMilliseconds);
                yield break;
            }

            string downloadError = null;
            // Validation tied packageFile to the manifest version, so this URL names the package
            // for that exact version.
            string packageUrl = DownloadRoot + "/" + manifest.packageFile;
            Debug.Log("[TestLauncherUpdate] download " +
                      $"source={SourceId} result=start local_version={NormalizeVersionForLog(Global.LaunchVersion)} " +
                      $"remote_version={manifest.version} declared_bytes={manifest.size}");

            // The error callback only records the message. The outcome is read afterwards from
            // LoadFile.isLoadError and from whether the file exists.
            yield return LoadFile.Load(packageUrl, saveFile, loadProgress, (string message) =>
            {
                downloadError = message;
            }, manifest.size);

            if (LoadFile.isLoadError || !File.Exists(saveFile))
            {
                DeleteInvalidPackage(saveFile);
                // The downloader's own message is shown when it gave one, otherwise a generic
                // text. The error code is package_download_failed in both cases.
                Fail(loadError, string.IsNullOrEmpty(downloadError) ? "测试 Launcher 更新包下载失败，请重启后重试。" : downloadError,
                     "package_download_failed", totalWatch.ElapsedMilliseconds);
                yield break;
            }

            var verifyWatch = Stopwatch.StartNew();
            // Both size and hash must match the manifest. A file that fails is deleted, so no
            // unverified installer stays at the save path.
            if (!TryVerifyPackage(saveFile, manifest.size, manifest.sha256, out long actualSize, out lastErrorCode))
            {
                DeleteInvalidPackage(saveFile);
                Debug.LogWarning("[TestLauncherUpdate] verify " +
                                 $"source={SourceId} result=failed remote_version={manifest.version} " +
                                 $"declared_bytes={manifest.size} actual_bytes={actualSize} " +
                                 $"error_code={lastErrorCode} elapsed_ms={verifyWatch.ElapsedMilliseconds}");
                Fail(loadError, "测试 Launcher 更新包校验失败，请重启后重试。", lastErrorCode, totalWatch.ElapsedMilliseconds);
                yield break;
            }

            Debug.Log("[TestLauncherUpdate] verify " +
                      $"source={SourceId} result=ok remote_version={manifest.version} bytes={actualSize} " +
                      $"elapsed_ms={verifyWatch.ElapsedMilliseconds}");

            try
            {
                // The flags are set only after StartProcessByCmd returns without throwing. Any
                // exception from it, or from the calls after it, sends the run to Fail, which
                // clears them again.
                int pid = Global.StartProcessByCmd(saveFile, 1, ProcessWindowStyle.Hidden);
                Debug.Log($"[LauncherUpdate] handoff=started installer_pid={pid} remote_version={manifest.version}");
                InstallerStarted = true;
                CheckSucceeded = true;
                Debug.Log("[TestLauncherUpdate] handoff " +
                          $"source={SourceId} result=started remote_version={manifest.version} " +
                          $"elapsed_ms={totalWatch.ElapsedMilliseconds}");
                PreDownloadManger.StopExistingDownload();
                Application.Quit();
            }
            catch (Exception ex)
            {
                Debug.LogError("[TestLauncherUpdate] handoff " +
                               "result=failed error_code=installer_start_failed " +
                               $"exception={ex.GetType().Name}");
                Fail(loadError, "测试 Launcher 更新安装程序启动失败，请重启后重试。", "installer_start_failed", totalWatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Checks fields in a fixed order and reports the first failing rule: schema, channel,
        /// version, package name, size, hash. A null result or a deserialization exception leaves
        /// the initial manifest_json_invalid code. On success, errorCode becomes empty and the hash
        /// is lowercased, so it compares ordinally with the lowercase hash computed from the
        /// download.
        /// </summary>
        private static bool TryParseAndValidateManifest(string json, out TestLauncherUpdateManifest manifest, out string errorCode)
        {
            manifest = null;
            errorCode = "manifest_json_invalid";

            try
            {
                var parsed = JsonConvert.DeserializeObject<TestLauncherUpdateManifest>(json);
                if (parsed == null)
                    return false;

                if (parsed.schemaVersion != ManifestSchemaVersion)
                {
                    errorCode = "manifest_schema_invalid";
                    return false;
                }

                if (!string.Equals(parsed.channel, ExpectedChannel, StringComparison.Ordinal))
                {
                    errorCode = "manifest_channel_invalid";
                    return false;
                }

                if (!IsTwelveDigitVersion(parsed.version))
                {
                    errorCode = "manifest_version_invalid";
                    return false;
                }

                // For example, version 123456789012 passes only if packageFile is exactly
                // PackagePrefix followed by those twelve digits. The comparison is ordinal, so
                // case matters.
                string expectedPackage = PackagePrefix + parsed.version;
                if (!string.Equals(parsed.packageFile, expectedPackage, StringComparison.Ordinal))
                {
                    errorCode = "manifest_package_name_invalid";
                    return false;
                }

                if (parsed.size <= 0)
                {
                    errorCode = "manifest_size_invalid";
                    return false;
                }

                if (!IsSha256(parsed.sha256))
                {
                    errorCode = "manifest_sha256_invalid";
                    return false;
                }

                parsed.sha256 = parsed.sha256.ToLowerInvariant();
                manifest = parsed;
                errorCode = string.Empty;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign, spaces or separators. A blank local
        /// version counts as 0, so any valid remote version is newer; other local text is trimmed
        /// first. For example, local 123456789011 against remote 123456789012 gives -1, which
        /// triggers an update. A local value too large for a long fails parsing and yields
        /// local_version_invalid.
        /// </summary>
        private static bool TryCompareVersions(string localVersion, string remoteVersion, out int comparison, out string errorCode)
        {
            comparison = 0;
            errorCode = string.Empty;

            if (!long.TryParse(string.IsNullOrWhiteSpace(localVersion) ? "0" : localVersion.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long local))
            {
                errorCode = "local_version_invalid";
                return false;
            }

            // The remote string is not trimmed. Validation already allowed only twelve ASCII
            // digits, which always fit in a long.
            if (!long.TryParse(remoteVersion, NumberStyles.None, CultureInfo.InvariantCulture, out long remote))
            {
                errorCode = "remote_version_invalid";
                return false;
            }

            comparison = local.CompareTo(remote);
            return true;
        }

        /// <summary>
        /// Compares the file length first and hashes the whole file only when the length matches.
        /// BitConverter output such as AB-CD has its dashes removed and is lowercased before an
        /// ordinal comparison. An I/O or hashing exception gives package_verify_exception, and
        /// actualSize keeps any length already read.
        /// </summary>
        private static bool TryVerifyPackage(string path, long expectedSize, string expectedSha256, out long actualSize, out string errorCode)
        {
            actualSize = 0;
            errorCode = "package_missing";

            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                    return false;

                actualSize = info.Length;
                if (actualSize != expectedSize)
                {
                    errorCode = "package_size_mismatch";
                    return false;
                }

                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    string actualHash = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                    if (!string.Equals(actualHash, expectedSha256, StringComparison.Ordinal))
                    {
                        errorCode = "package_sha256_mismatch";
                        return false;
                    }
                }

                errorCode = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                errorCode = "package_verify_exception";
                Debug.LogWarning("[TestLauncherUpdate] verify " +
                                 $"result=failed error_code=package_verify_exception exception={ex.GetType().Name}");
                return false;
            }
        }

        /// <summary>
        /// The explicit ASCII range rejects digits from other scripts that char.IsDigit would
        /// accept and long.TryParse would not parse.
        /// </summary>
        private static bool IsTwelveDigitVersion(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 12)
                return false;

            foreach (char c in value)
            {
                if (c < '0' || c > '9')
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts exactly 64 hex characters in either case. TryParseAndValidateManifest lowercases
        /// the value afterwards.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 64)
                return false;

            foreach (char c in value)
            {
                bool isDigit = c >= '0' && c <= '9';
                bool isLower = c >= 'a' && c <= 'f';
                bool isUpper = c >= 'A' && c <= 'F';
                if (!isDigit && !isLower && !isUpper)
                    return false;
            }

            return true;
        }

        private static string GetCacheBuster()
        {
            return DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        private static string NormalizeVersionForLog(string version)
        {
            return string.IsNullOrWhiteSpace(version) ? "missing" : version.Trim();
        }

        /// <summary>
        /// Delete failures are logged rather than thrown, so the caller still reports its own error
        /// code.
        /// </summary>
        private static void DeleteInvalidPackage(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[TestLauncherUpdate] cleanup " +
                                 "result=failed error_code=invalid_package_delete_failed " +
                                 $"exception={ex.GetType().Name}");
            }
        }

        /// <summary>
        /// Both status flags are cleared, so no success from an earlier step remains after a
        /// failure. The callback is optional and is skipped when null.
        /// </summary>
        private static void Fail(InstallerEventDelegate.LoadError loadError, string userMessage, string errorCode, long elapsedMilliseconds)
        {
            CheckSucceeded = false;
            InstallerStarted = false;
            Debug.LogError("[TestLauncherUpdate] completed " +
                           $"source={SourceId} result=failed error_code={errorCode} " +
                           $"elapsed_ms={elapsedMilliseconds}");
            loadError?.Invoke(userMessage);
        }

        /// <summary>
        /// Filled by Newtonsoft.Json. Fields missing from the JSON keep their defaults of 0 or
        /// null, and the validation rejects each of those defaults.
        /// </summary>
        private sealed class TestLauncherUpdateManifest
        {
            public int schemaVersion;
            public string channel;
            public string version;
            public string packageFile;
            public long size;
            public string sha256;
        }
    }
}
