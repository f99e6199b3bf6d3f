/*
 * Discovers, downloads and extracts resource archives ahead of time as a Unity singleton, and
 * deletes stale ones. GetVersionInfo returns an enumerator for the caller to run; it fetches the
 * server configuration, publishes it to the instance fields, starts a background cleanup, and can
 * extract archives already on disk. StartDownload then fetches each listed module with resumable
 * range requests. Both run through RunDownload, which flattens nested enumerators onto the shared
 * downloadStack so exceptions can be caught. The fields activeRequests and downloadStack, the
 * stopping flag and the static cleanupGate tie the parts together, and StopAndRelease tears them
 * all down.
 */
using Common.Util;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Framework.Util;
using RalroNor;
using RalroNor.Diagnostics;
using RalroNor.TestSharedYoo;

public class PreDownloadManger : MonoSingleton<PreDownloadManger>
{
    /// <summary>
    /// Starts true on each version read and stays true unless a response sets isSilentDownLoadZip
    /// to 1, so a failed read leaves the manager silent. In silent mode no progress is shown and
    /// the finished download quits the application.
    /// </summary>
    public bool IsSilentDownLoadZip { get; private set; }

    /// <summary>
    /// Module names from the last published configuration, with empty entries dropped. Download and
    /// extraction both walk this list in order.
    /// </summary>
    private List<string> listDownloadMoudle = new List<string>();

    private bool isDownLoadZip = false;

    private bool isStartUnZip = false;    

    /// <summary>
    /// Result of the most recent DownloadFile call, read by DownloadAllModules after each module.
    /// </summary>
    private bool isComplete = false;

    /// <summary>
    /// Remote archive size from the last HEAD request. GetPackageSize resets it to 0 before
    /// probing, so 0 means unknown and every caller skips the module.
    /// </summary>
    private long totalSize = 0;

    /// <summary>
    /// Passed to the extractor as its key argument.
    /// </summary>
    private string unZipKey = "ZIP_PASSWORD_PLACEHOLDER";
    private readonly string downloadUrl = "/prozip/";
    /// <summary>
    /// Ends with a separator because module file names are appended straight onto it, while the
    /// extraction target below has none.
    /// </summary>
    private readonly string fileSaveZipPath = Global.GetReourceRoot() + "/Catchfish_Data/yoo/";
    private readonly string fileSaveUnZipPath = Global.GetReourceRoot() + "/Catchfish_Data/yoo";
    private const int MaxAttempts = 5;
    /// <summary>
    /// Every request in flight, so StopAndRelease can abort them. ReleaseRequest disposes a request
    /// only if it is still in this set, which keeps a request from being disposed twice.
    /// </summary>
    private readonly HashSet<UnityWebRequest> activeRequests = new HashSet<UnityWebRequest>();
    /// <summary>
    /// Frames of the nested enumerator chain driven by RunDownload. It is shared between the
    /// version read and the download run, so StartDownload refuses to start while it is non-empty.
    /// </summary>
    private readonly Stack<IEnumerator> downloadStack = new Stack<IEnumerator>();
    /// <summary>
    /// Single-slot gate shared by every instance. The version read holds it while publishing, and
    /// the cleanup thread holds it around each file deletion, so neither happens during the other.
    /// </summary>
    private static readonly SemaphoreSlim cleanupGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Set by StartDownload and cleared when RunDownload finishes or StopAndRelease runs.
    /// </summary>
    private bool downloadRunning;
    /// <summary>
    /// Set when the private cache cannot be prepared for overwriting; extraction of the remaining
    /// modules then stops.
    /// </summary>
    public bool HasSharedCacheBlockingError { get; private set; }
    public string SharedCacheBlockingErrorMessage { get; private set; }
    private string version { get; set; }


    public string UnzipFailure { get; private set; }

    /// <summary>
    /// JSON shape of the version response. Flags count as on only when they equal 1, and
    /// downloadMoudle is a list of module names separated by '|'.
    /// </summary>
    private class ResponseInfo
    {
        public string version;
        public int isUnZip;
        public int isDownLoadZip;
        public int isSilentDownLoadZip;
        public string downloadMoudle;
    }
    private InstallerEventDelegate.LoadProgress progressFun;
    /// <summary>
    /// Volatile because the cleanup thread reads it. Nothing resets it, so once stopped the
    /// instance starts no further downloads.
    /// </summary>
    private volatile bool stopping;
    /// <summary>
    /// Incremented on each publication; a cleanup task stops as soon as this no longer matches the
    /// generation it was started with.
    /// </summary>
    private int cleanupGeneration;
    public bool IsStopping { get { return stopping; } }
    /// <summary>
    /// Removing from the set before disposing makes repeated calls harmless, for example from
    /// StopAndRelease and then from an iterator's finally block.
    /// </summary>
    private void ReleaseRequest(UnityWebRequest request)
    {
        if (activeRequests.Remove(request))
            request.Dispose();
    }
    /// <summary>
    /// Does nothing when no instance exists, so a stop request never creates the singleton.
    /// </summary>
    public static void StopExistingDownload()
    {
        if (MonoSingleton<PreDownloadManger>.CheckInstance())
            MonoSingleton<PreDownloadManger>.GetInstance().StopAndRelease();
    }
    /// <summary>
    /// Idempotent through the stopping flag. Downloaded partial files are left on disk so a later
    /// run can resume them with a Range request.
    /// </summary>
    public void StopAndRelease()
    {
        if (stopping) return;
        stopping = true;
        // Iterates over a copy because ReleaseRequest removes entries from the set during the
        // loop.
        foreach (var request in new List<UnityWebRequest>(activeRequests))
        {
            try { request.Abort(); } catch (Exception e) { UnityEngine.Debug.LogWarning("中止预下载请求失败: " + e.Message); }
            finally { try { ReleaseRequest(request); } catch (Exception e) { UnityEngine.Debug.LogWarning("释放预下载请求失败: " + e.Message); } }
        }
        // Disposing a compiler-generated iterator runs its pending finally blocks, which release
        // each frame's request.
        while (downloadStack.Count > 0)
            try { (downloadStack.Pop() as IDisposable)?.Dispose(); } catch (Exception e) { UnityEngine.Debug.LogWarning("释放预下载协程失败: " + e.Message); }
        downloadRunning = false;
        UnityEngine.Debug.Log("[LauncherExit] predownload_cancelled partial_files=kept");
    }
    private void OnApplicationQuit() => StopAndRelease();
    private void OnDestroy() => StopAndRelease();
    /// <summary>
    /// Returns the enumerator without starting it; the caller must run it as a coroutine.
    /// </summary>
    public IEnumerator GetVersionInfo(InstallerEventDelegate.LoadProgress loadProgress)
    {
        return RunDownload(ReadVersionInfo(loadProgress), false);
    }
    /// <summary>
    /// Resets all published state first, so a failed read leaves no download or extraction flags
    /// set.
    /// </summary>
    private IEnumerator ReadVersionInfo(InstallerEventDelegate.LoadProgress loadProgress)
    {
        this.IsSilentDownLoadZip = true;
        this.isDownLoadZip = false;
        this.isStartUnZip = false;
        listDownloadMoudle.Clear();
        UnzipFailure = null;
        HasSharedCacheBlockingError = false;
        SharedCacheBlockingErrorMessage = string.Empty;
        this.progressFun = loadProgress;
        // Global.GetTotalSeconds() is appended to the query string of the request URL.
        string url = Global.GetInterfaceURL() + "/version/getProDownloadVersion.do?" + Global.GetTotalSeconds().ToString();
        // Up to five attempts. A parse failure retries at once, while an HTTP failure waits one
        // second first.
        for (int attempt = 0; attempt < MaxAttempts && !stopping; attempt++)
        {
            UnityWebRequest tmpWebRequest = UnityWebRequest.Get(url);
            activeRequests.Add(tmpWebRequest);
            try
            {
                // Timeout of five seconds per attempt.
                tmpWebRequest.timeout = 5;
                yield return tmpWebRequest.SendWebRequest();
                if (stopping) yield break;
                if (tmpWebRequest.isDone && string.IsNullOrEmpty(tmpWebRequest.error))
                {
                    UnityEngine.Debug.Log(tmpWebRequest.downloadHandler.text);
                    ResponseInfo tmpInfo = null;
                    try
                    {
                        tmpInfo = JsonConvert.DeserializeObject<ResponseInfo>(tmpWebRequest.downloadHandler.text);
                        // A missing module list counts as a malformed response and goes through
                        // the same retry path as a JSON error.
                        if (tmpInfo == null || tmpInfo.downloadMoudle == null) throw new FormatException("Missing predownload configuration");
                        // Names are checked only when they will be used to build file paths for
                        // download or extraction.
                        if (tmpInfo.isUnZip == 1 || tmpInfo.isDownLoadZip == 1)
                        {
                            PreDownloadManger.ValidatePackageName(tmpInfo.version);
                            foreach (var module in tmpInfo.downloadMoudle.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)) PreDownloadManger.ValidatePackageName(module);
                        }
                    }
                    catch (Exception exception)
                    {
                        // On the last attempt a bad response is reported as a final failure, not
                        // retried.
                        if (attempt == MaxAttempts - 1) { LauncherCrashSight.FinalFailure("PredownloadVersion", "invalid response: " + exception.Message); yield break; }
                        UnityEngine.Debug.LogWarning("预下载配置解析失败，将重试: " + exception.Message);
                        continue;
                    }
                    // Split without removing empty entries; the publication loop below filters
                    // them out.
                    var modules = tmpInfo.downloadMoudle.Split('|');
                    // The gate is acquired asynchronously and polled once per frame, so the main
                    // thread is never blocked while cleanup holds it.
                    var handoff = cleanupGate.WaitAsync();
                    bool waitCompleted = false;
                    bool publicationFailureLogged = false;
                    int generation = 0;
                    try
                    {
                        // Wait on the main thread so in-flight extraction/preparation
                        // owns cleanup first; never queue cleanup before that owner.
                        while (!handoff.IsCompleted && !stopping) yield return null;
                        // After a faulted handoff the flag stops the continuation in the finally
                        // block from logging the same error again.
                        if (handoff.IsFaulted)
                        {
                            UnityEngine.Debug.LogWarning("预下载配置交接失败：" +
                                handoff.Exception.GetBaseException().Message);
                            publicationFailureLogged = true;
                            yield break;
                        }
                        // If cancelled or stopped, nothing is published and the finally block
                        // either returns or hands off the slot.
                        if (handoff.IsCanceled || stopping) yield break;
                        waitCompleted = true;
                        // Publish only after this launch owns archive cleanup,
                        // or a newer run could be deleted by an obsolete one.
                        generation = Interlocked.Increment(ref cleanupGeneration);
                        this.version = tmpInfo.version;
                        this.IsSilentDownLoadZip = tmpInfo.isSilentDownLoadZip == 1;
                        this.isDownLoadZip = (tmpInfo.isDownLoadZip == 1);
                        this.isStartUnZip = (tmpInfo.isUnZip == 1);
                        listDownloadMoudle.Clear();
                        for (int i = 0; i < modules.Length; i++)
                            if (!string.IsNullOrEmpty(modules[i])) listDownloadMoudle.Add(modules[i]);
                    }
                    finally
                    {
                        // At this point no cleanup task has been queued.
                        if (waitCompleted)
                            cleanupGate.Release();
                        else
                            handoff.ContinueWith(task =>
                            {
                                // If the run was abandoned while waiting, the slot is released
                                // once the pending acquire completes, so the gate is not left
                                // taken.
                                if (task.Status == TaskStatus.RanToCompletion) cleanupGate.Release();
                                else if (task.IsFaulted && !publicationFailureLogged)
                                    UnityEngine.Debug.LogWarning("预下载配置交接失败：" +
                                        task.Exception.GetBaseException().Message);
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                            TaskScheduler.Default);
                    }
                    // Cleanup runs on a worker thread after publication.
                    string directory=fileSaveZipPath, currentVersion=tmpInfo.version;
                    // Fire-and-forget on the thread pool. The version and generation are copied
                    // into locals so the task uses this publication's values.
                    _=Task.Run(() => DeleteObsoleteArchives(directory, currentVersion, generation));
                    UnityEngine.Debug.Log("获取预下载信息结束");
                    // Archives downloaded earlier are extracted during the version read itself, as
                    // a nested frame of the same RunDownload.
                    if (isStartUnZip)
                    {
                        yield return UnZip();
                    }
                    yield break;
                }
                UnityEngine.Debug.Log("重试("+ attempt.ToString() + ")->"+ url);
                // HTTP failures and timeouts retry until the fifth attempt, which is reported as a
                // final failure.
                if (attempt == MaxAttempts - 1)
                    {
                    LauncherCrashSight.FinalFailure("PredownloadVersion", string.Format("attempt={0} HTTP {1}: {2}", attempt + 1, tmpWebRequest.responseCode, tmpWebRequest.error));
                    yield break;
                }
                yield return new WaitForSecondsRealtime(1);
            }
            finally
            {
                ReleaseRequest(tmpWebRequest);
            }
        }
    }
    /// <summary>
    /// Ignored while any run is active, after a stop, or while the version read still has frames on
    /// the stack.
    /// </summary>
    public void StartDownload()
    {
        if (downloadRunning || stopping || downloadStack.Count > 0) return;
        downloadRunning = true;
        StartCoroutine(RunDownload(DownloadAllModules(), true));
    }
    /// <summary>
    /// Modules are downloaded one after another. A failed module does not stop the rest; it only
    /// marks the overall run as failed.
    /// </summary>
    private IEnumerator DownloadAllModules()
    {
        bool succeeded = true;
        if (!IsSilentDownLoadZip)
        {
            Global.CurrLaunchState = LaunchState.ResUpdate;
        }

        if (isDownLoadZip)
        {
            foreach (var module in listDownloadMoudle)
            {
                if (stopping) yield break;
                yield return DownloadFile(module);
                // One incomplete module is enough to make the whole run report failure.
                succeeded &= isComplete;
            }
        }
        // Only the visible mode reports failure through the progress callback, using zero progress
        // and a message.
        if (!stopping && !succeeded && !IsSilentDownLoadZip)
            progressFun?.Invoke(0f, "预下载未完成，请重启启动器重试");
        if (!stopping && IsSilentDownLoadZip) UnityEngine.Debug.Log(succeeded ? "预下载完成，关闭平台!" : "预下载未完成，关闭平台，下次启动重试");
    }
    /// <summary>
    /// Runs an enumerator tree by hand: a yielded IEnumerator becomes a new stack frame, and
    /// anything else is passed to Unity. MoveNext can therefore be wrapped in try/catch, which a C#
    /// iterator cannot do around a yield return.
    /// </summary>
    private IEnumerator RunDownload(IEnumerator routine, bool quitWhenFinished)
    {
        downloadStack.Push(routine);
        try
        {
            while (!stopping && downloadStack.Count > 0)
            {
                // Each step advances only the top frame; when it ends, control returns to the
                // frame that yielded it.
                var current = downloadStack.Peek(); object yielded = null; bool moveNext = false;
                Exception exception = null;
                // Any exception from a nested frame ends the whole run and, unless it comes from a
                // stop, is recorded in UnzipFailure so callers see a status.
                try { moveNext = current.MoveNext(); if (moveNext) yielded = current.Current; } catch (Exception error) { exception = error; }
                if (exception != null)
                {
                // A preparation/network exception must not strand successful
                // archives mid-install or exit silently with an empty status.
                if (!stopping)
                {
                    UnzipFailure = "预下载准备或下载异常，请重启启动器后重试";
                    LauncherCrashSight.FinalFailure("PredownloadUnhandled", exception.ToString());
                }
                    yield break;
                }
                // A finished frame is disposed at once so its finally blocks run before the parent
                // resumes.
                if (!moveNext) { downloadStack.Pop(); (current as IDisposable)?.Dispose(); continue; }
                // Values such as WaitForSecondsRealtime or a request operation are yielded to
                // Unity unchanged.
                if (yielded is IEnumerator nested) downloadStack.Push(nested); else yield return yielded;
            }
        }
        finally
        {
            // Disposes any frames left after an exception, a stop or an early exit, which releases
            // their requests.
            while (downloadStack.Count > 0)
                try { (downloadStack.Pop() as IDisposable)?.Dispose(); } catch (Exception e) { UnityEngine.Debug.LogWarning("释放预下载协程失败: " + e.Message); }
            downloadRunning = false;
            // Only a silent download run quits the application, and only when the run was not
            // stopped.
            if (quitWhenFinished && IsSilentDownLoadZip && !stopping) Application.Quit();
        }
    }
    /// <summary>
    /// The size must be known first, because completion is judged by comparing the file length with
    /// totalSize. PackageWriter holds back the final byte until success, so a file of full length
    /// means a finished download.
    /// </summary>
    private IEnumerator DownloadFile(string moduleName)
    {
        string remotePath = Global.GetRemoteDownloadURL() + downloadUrl + moduleName + "_" + version +".zip";
        // The partial file has no .zip extension; CompleteFile also checks the .zip name, which
        // StartUnZip prefers.
        string filePath = fileSaveZipPath + moduleName + "_" + version;
        isComplete = false;
        yield return GetPackageSize(moduleName);
        if (stopping) yield break;

        // If the size is unknown the module is left incomplete.
        if (totalSize <= 0) yield break;
        if (CompleteFile(filePath) || CompleteFile(filePath + ".zip"))
        {
            isComplete = true;
            yield break;
        }
        // One 1 MiB receive buffer shared by the writers of every attempt.
        byte[] buffer = new byte[1024 * 1024];
        for (int attempt = 1; attempt <= MaxAttempts && !stopping; attempt++)
        {
            UnityWebRequest tmpRequest = new UnityWebRequest(remotePath, "GET");
            activeRequests.Add(tmpRequest);
            try
            {
                PackageWriter writer;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    // A failure to create the folder or open the file is final, with no retry,
                    // because the next attempt would hit the same disk state.
                    writer = new PackageWriter(tmpRequest, filePath, totalSize, buffer);
                }
                catch (Exception e) { LauncherCrashSight.FinalFailure("PredownloadSave", moduleName + "_" + version + ": " + e.Message); yield break; }
                try { tmpRequest.downloadHandler = writer; } catch { writer.Dispose(); throw; }
                // Offset is the length already on disk, or 0 when that length exceeds the remote
                // size.
                long offset = writer.Offset;
                if (offset == totalSize)
                {
                    isComplete = true;
                    yield break;
                }
                // A request with offset 0 has no Range header and must receive a full 200
                // response.
                if (offset > 0) tmpRequest.SetRequestHeader("Range", $"bytes={offset}-");
                UnityEngine.Debug.Log($"预下载 {moduleName} 尝试 {attempt}/{MaxAttempts}，起点 {offset}/{totalSize}");
                var operation = tmpRequest.SendWebRequest();
                ulong lastBytes = 0; float lastProgress = Time.realtimeSinceStartup;
                while (!operation.isDone)
                {
                    if (stopping) yield break;
                    // Stall check: if no new bytes arrive for 60 seconds the request is aborted.
                    // Finish then fails, and the next attempt resumes from the saved length.
                    if (tmpRequest.downloadedBytes != lastBytes) { lastBytes = tmpRequest.downloadedBytes; lastProgress = Time.realtimeSinceStartup; }
                    else if (Time.realtimeSinceStartup - lastProgress >= 60f) { tmpRequest.Abort(); break; }
                    if (!IsSilentDownLoadZip)
                        progressFun?.Invoke((float)writer.SavedLength / totalSize, "预下载压缩包");
                    yield return null;
                }
                if (stopping) yield break;
                // Finish writes the held-back final byte only when the request succeeded and every
                // byte arrived.
                isComplete = writer.Finish();
                if (isComplete)
                {
                    if (!IsSilentDownLoadZip) progressFun?.Invoke(1f, "预下载压缩包");
                    UnityEngine.Debug.Log($"{moduleName}下载完成，共 {totalSize} 字节");
                    yield break;
                }
                string reason = $"{moduleName}_{version} attempt={attempt} HTTP {tmpRequest.responseCode}, saved={writer.SavedLength}/{totalSize}: {writer.Error ?? tmpRequest.error ?? "incomplete response"}";
                // Every attempt is logged, and only the fifth is reported as a final failure.
                if (attempt == MaxAttempts) LauncherCrashSight.FinalFailure("Predownload", reason);
                else UnityEngine.Debug.LogWarning(reason);
            }
            finally { ReleaseRequest(tmpRequest); }
            // No pause follows the last attempt.
            if (attempt < MaxAttempts) yield return new WaitForSecondsRealtime(1);
        }
    }
    /// <summary>
    /// Runs on a worker thread. It deletes top-level files named "package_" plus a yyyyMMddHHmm
    /// stamp, with or without .zip, whose stamp differs from the current version, whether older or
    /// newer. A stop, or a newer publication, ends it early, and the outcome is always logged in
    /// the finally block.
    /// </summary>
    private void DeleteObsoleteArchives(string directory,string currentVersion,int generation)
    {
        int deleted = 0, failed = 0;
        string state = "完成"; string firstError = null;
        try
        {
            DateTime currentDate;
            // A version that is not a stamp in this format disables cleanup entirely, so no file
            // is compared against a wrong date.
            if (!DateTime.TryParseExact(currentVersion, "yyyyMMddHHmm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out currentDate))
            { state = "版本无效"; return; }
            var root = new DirectoryInfo(directory);
            if (!root.Exists) { state = "目录不存在"; return; }
            // Never enumerate or mutate through reparse-point ancestors or children.
            for (var current = root; current != null; current = current.Parent)
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) { state = "目录为重解析点"; return; }
            // Depth one only.
            foreach (var archive in root.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
            {
                // Checked for each file, so a newer publication stops this task between deletions.
                if (stopping || Volatile.Read(ref cleanupGeneration) != generation)
                { state = "已停止"; return; }
                // Only a trailing .zip is removed, so complete archives and partial files match
                // the same stamp.
                string nameWithoutExt = archive.Name;
                if (nameWithoutExt.EndsWith(".zip", StringComparison.Ordinal))
                    nameWithoutExt = Path.GetFileNameWithoutExtension(nameWithoutExt);
                DateTime archiveDate;
                // Files with other prefixes, unparsable stamps, or the current stamp are skipped.
                if (!nameWithoutExt.StartsWith("package_", StringComparison.Ordinal) ||
                    !DateTime.TryParseExact(nameWithoutExt.Substring("package_".Length),
                    "yyyyMMddHHmm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out archiveDate) || archiveDate == currentDate) continue;
                try
                {
                    // Blocking Wait is acceptable here because this runs off the main thread,
                    // which only polls the gate.
                    cleanupGate.Wait();
                    try
                    {
                        // Recheck inside the gate before every destructive call.
                        if (stopping || Volatile.Read(ref cleanupGeneration) != generation)
                        { state = "已停止"; return; }
                        // Reparse points are skipped here too, not deleted.
                        if ((archive.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        archive.Delete(); ++deleted;
                    }
                    finally { cleanupGate.Release(); }
                }
                catch (Exception e)
                { ++failed; firstError = firstError ?? e.Message; }
            }
        }
        catch (Exception e)
        { ++failed; state = "扫描失败"; firstError = firstError ?? e.Message; }
        finally
        {
            // deleted and failed count individual files; a scan failure adds one to failed and
            // changes the state.
            string message = $"旧预下载包清理：版本={currentVersion}，状态={state}，删除={deleted}，失败={failed}";
            if (firstError != null) message += "，首个错误=" + firstError;
            if (failed > 0) UnityEngine.Debug.LogWarning(message); else UnityEngine.Debug.Log(message);
        }
    }
    /// <summary>
    /// Rejects names that could act as path segments: empty or whitespace names, names with invalid
    /// file-name characters such as '/', and "." or "..".
    /// </summary>
    private static void ValidatePackageName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name == "." || name == "..") throw new FormatException("无效的资源包版本或模块名");
    }
    /// <summary>
    /// Streams a response into a file and supports resuming. It accepts only a 206 with exactly the
    /// expected Content-Range, or a 200 without one, and holds back the final byte until Finish.
    /// </summary>
    private sealed class PackageWriter : DownloadHandlerScript
    {
        private readonly UnityWebRequest request;
        private readonly FileStream file;
        private readonly long total;
        private bool headersChecked;
        /// <summary>
        /// The last byte of the package, captured when the stream reaches the expected total; -1
        /// until then.
        /// </summary>
        private int finalByte = -1;
        /// <summary>
        /// Bytes to discard from the start of a 200 response that ignored the Range header, because
        /// they are already on disk.
        /// </summary>
        private long skip;
        public long Offset { get; }
        public long SavedLength { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// Opens the file without truncating, so existing content can be resumed. Disposing the
        /// writer closes the file.
        /// </summary>
        public PackageWriter(UnityWebRequest request, string path, long total, byte[] buffer)
            : base(buffer)
        {
            this.request = request;
            this.total = total;
            this.file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            try
            {
                long existing = file.Length;
                // Example with total 100: an existing 40-byte file resumes at 40, while a 120-byte
                // file gives offset 0 and is truncated once the headers are checked.
                Offset = existing <= total ? existing : 0;
                SavedLength = Offset;
            }
            catch { file.Dispose(); throw; }
        }

        /// <summary>
        /// Runs on the first data chunk, because response headers are only reliable once data
        /// arrives. Any mismatch throws, and ReceiveData records it as Error.
        /// </summary>
        private void CheckHeaders()
        {
            string range = request.GetResponseHeader("Content-Range");
            // Example: offset 40 and total 100 require exactly "bytes 40-99/100".
            if (request.responseCode == 206)
            {
                if (!string.Equals(range, $"bytes {Offset}-{total - 1}/{total}", StringComparison.Ordinal))
                    throw new InvalidDataException("续传范围不符: " + range);
            }
            else if (request.responseCode == 200 && range == null)
            {
                string length = request.GetResponseHeader("Content-Length");
                if (length != null)
                {
                    long value;
                    if (!long.TryParse(length, out value) || value != total)
                        throw new InvalidDataException("完整响应长度不符: " + length);
                }
                // A full 200 body restarts at byte 0, so the first Offset bytes are dropped and
                // writing continues from Offset.
                skip = Offset;
            }
            else throw new InvalidDataException($"无效下载响应 HTTP {request.responseCode}");
            // Only possible when Offset is 0, that is when the file on disk was longer than the
            // package.
            if (file.Length > total) file.SetLength(0);
            file.Position = Offset;
            headersChecked = true;
        }

        /// <summary>
        /// Returning false makes Unity abort the download; after the first error every later chunk
        /// is refused.
        /// </summary>
        protected override bool ReceiveData(byte[] data, int length)
        {
            if (Error != null) return false;
            if (length == 0) return true;
            try
            {
                if (!headersChecked) CheckHeaders();
                // Example: skip 40 and a 64-byte chunk give 40 bytes dropped and 24 written, and
                // skip becomes 0.
                int unwanted = (int)Math.Min(skip, length);
                skip -= unwanted;
                int contentBytes = length - unwanted;
                // More data than remains, or any data after the final byte was captured, means the
                // response is longer than the package.
                if (contentBytes > total - SavedLength || finalByte >= 0)
                    throw new InvalidDataException("响应超过预期包长");
                // Example with total 100, 90 saved and a 10-byte chunk: the last byte is held
                // back, 9 are written, and SavedLength becomes 99.
                bool isStreamEnd = contentBytes == total - SavedLength;
                if (isStreamEnd) finalByte = data[--length];
                file.Write(data, unwanted, length - unwanted);
                SavedLength += length - unwanted;
                return true;
            }
            catch (Exception e) { Error = e.Message; return false; }
        }
        /// <summary>
        /// The file reaches its full length only here, so a partial file never looks complete to
        /// CompleteFile.
        /// </summary>
        public bool Finish()
        {
            // Fails if the request did not succeed, if a receive error occurred, or if the final
            // byte never arrived.
            if (request.result != UnityWebRequest.Result.Success || Error != null || finalByte < 0) return false;
            try { file.WriteByte((byte)finalByte); file.Flush(); SavedLength = file.Length; }
            catch (Exception e) { Error = e.Message; return false; }
            return SavedLength == total;
        }
        /// <summary>
        /// A close failure is logged, not thrown, and the base handler is always disposed.
        /// </summary>
        public override void Dispose()
        {
            try { file?.Dispose(); }
            catch (IOException e) { UnityEngine.Debug.LogError("关闭预下载文件失败: " + e.Message); }
            finally { base.Dispose(); }
        }
    }
    /// <summary>
    /// Completion means that the size is known and the file length matches it exactly.
    /// </summary>
    private bool CompleteFile(string path)
    {
        var file = new FileInfo(path);
        return totalSize > 0 && file.Exists && file.Length == totalSize;
    }
    /// <summary>
    /// Learns the archive size from Content-Length in a HEAD response; a missing, unparsable or
    /// zero value counts as a failed attempt.
    /// </summary>
    private IEnumerator GetPackageSize(string moduleName)
    {
        // Reset first, so a failed or stopped probe leaves 0, which callers treat as "skip this
        // module".
        totalSize = 0;
        string remotePath = Global.GetRemoteDownloadURL() + downloadUrl + moduleName + "_" + version + ".zip";
        for (int attempt = 1; attempt <= MaxAttempts && !stopping; attempt++)
        {
            UnityWebRequest tmpRequest = UnityWebRequest.Head(remotePath);
            activeRequests.Add(tmpRequest);
            try
            {
                // Timeout of thirty seconds per probe attempt.
                tmpRequest.timeout = 30;
                yield return tmpRequest.SendWebRequest();
                if (stopping) yield break;
                long length;
                // The size is accepted only when the request succeeded and the header parses to a
                // positive number.
                if (tmpRequest.result == UnityWebRequest.Result.Success &&
                    long.TryParse(tmpRequest.GetResponseHeader("Content-Length"), out length) && length > 0L)
                { totalSize = length; yield break; }
                string reason = $"{moduleName}_{version} attempt={attempt} HTTP {tmpRequest.responseCode}: {tmpRequest.error ?? "invalid Content-Length"}";
                if (attempt == MaxAttempts) LauncherCrashSight.FinalFailure("PredownloadHead", reason);
                else UnityEngine.Debug.LogWarning(reason);
            }
            finally { ReleaseRequest(tmpRequest); }
            if (attempt < MaxAttempts) yield return new WaitForSecondsRealtime(1);
        }
    }
    // 解压获取到的压缩资源
    private IEnumerator UnZip()
    {
        // Extracts the modules in list order and stops at the first stop request, cache error or
        // recorded failure.
        Global.CurrLaunchState = LaunchState.ResUpdate;
        for (var i = 0; i < listDownloadMoudle.Count && !stopping; i++)
        {
            yield return StartUnZip(listDownloadMoudle[i]);
            if (stopping || HasSharedCacheBlockingError || UnzipFailure != null) yield break;
        }
    }

    // 开始解压资源到本地
    private IEnumerator StartUnZip(string module)
    {
        // The same two file names that DownloadFile writes.
        string partial = fileSaveZipPath + module + "_" + version;
        string zip = partial + ".zip";
        string repairMarker = partial + ".repair";
        // A module with no file on disk is silently skipped.
        if (!File.Exists(partial) && !File.Exists(zip)) yield break;
        yield return GetPackageSize(module);
        if (stopping || totalSize <= 0) yield break;
        // The .zip copy is preferred when both are complete; an incomplete archive is not
        // extracted.
        string archive = CompleteFile(zip) ? zip : CompleteFile(partial) ? partial : null;
        if (archive == null) yield break;
        string sharedCacheError;
        // The private cache must be ready to be overwritten before any file is extracted;
        // otherwise extraction stops for all modules.
        if (!TestSharedYooCacheBootstrap.TryPreparePrivateCacheForOverwrite(out sharedCacheError))
        {
            HasSharedCacheBlockingError = true;
            SharedCacheBlockingErrorMessage = sharedCacheError;
            LauncherCrashSight.FinalFailure("UnzipWriteBarrier", module + ": " + sharedCacheError);
            yield break;
        }
        Exception unzipFailure = null;
        // Failures arrive through the callback rather than as an exception, so they are captured
        // into a local and handled below.
        yield return ZipUtil.ExtractPackage(archive, fileSaveUnZipPath, unZipKey, false,
            (progress) => progressFun?.Invoke(progress, "解压资源进度:"),
            (ex) => unzipFailure = ex);
        if (stopping) yield break;
        // Running out of space is shown with the extractor's own message, and the archive is kept.
        if (unzipFailure is ZipUtil.ExtractionSpaceException)
        {
            UnzipFailure = unzipFailure.Message;
            yield break;
        }
        if (unzipFailure != null)
        {
            // Only corrupt archive data is treated as recoverable; any other error keeps the
            // archive and records a failure.
            if (!IsDamagedArchive(unzipFailure))
            {
                RecordUnzipFailure(module, unzipFailure.Message);
                yield break;
            }

            // A damaged archive is deleted so it can be downloaded again, and this is not recorded
            // as a failure.
            UnityEngine.Debug.LogWarning("资源包 " + module + " 已损坏，跳过解压：" + unzipFailure.Message);
            // Failures of these deletions are only logged.
            try { File.Delete(archive); } catch (Exception deleteError) { UnityEngine.Debug.LogWarning("删除损坏资源包 " + module + " 失败：" + deleteError.Message); }
            try { File.Delete(repairMarker); } catch (Exception deleteError)
            {
                UnityEngine.Debug.LogWarning("删除旧修复标记 " + module + " 失败：" + deleteError.Message);
            }
            yield break;
        }
        try
        {
            // File.Delete does not throw for a missing file. The archive is deleted last, so if an
            // earlier deletion fails it stays for another attempt.
            File.Delete(archive == zip ? partial : zip);
            File.Delete(repairMarker);
            File.Delete(archive);
        }
        catch (Exception cleanupError)
        {
            RecordUnzipFailure(module, cleanupError.Message);
            yield break;
        }
        UnityEngine.Debug.Log("解压：" + module + "完成!");
    }

    /// <summary>
    /// Walks the InnerException chain, since the extractor may wrap the error that marks a corrupt
    /// archive.
    /// </summary>
    private static bool IsDamagedArchive(Exception error)
    {
        while (error != null)
        {
            if (error is Ionic.Zip.BadCrcException || error is Ionic.Zip.BadReadException ||
                error is Ionic.Zlib.ZlibException || error is EndOfStreamException)
                return true;
            error = error.InnerException;
        }
        return false;
    }

    /// <summary>
    /// Sets a generic message for the user and reports the detailed reason with the module and
    /// version.
    /// </summary>
    private void RecordUnzipFailure(string module, string reason)
    {
        UnzipFailure = "资源包 " + module + " 解压失败，请检查安装目录或联系客服";
        LauncherCrashSight.FinalFailure("Unzip", module + "_" + version + ": " + reason);
    }
}
