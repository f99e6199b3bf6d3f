/*
 * Serializable data classes that hold what is recorded about one diagnostic feedback package:
 * identity and environment strings, resource-location settings, privacy defaults, and lists of
 * collected, missing, failed and skipped items. DiagnosticSummaryBuilder reads a manifest together
 * with a DiagnosticResourceState to write a readable summary. It uses the list counts, the first
 * missingItems entries, failure categories and skipped-item reasons.
 */
using System;
using System.Collections.Generic;

namespace RalroNor.Diagnostics
{
    [Serializable]
    public class DiagnosticManifest
    {
        /// <summary>
        /// Version fields are strings rather than numbers, and a new manifest starts with "1" in
        /// both.
        /// </summary>
        public string schemaVersion = "1";
        public string packageVersion = "1";
        public string feedbackId;
        public string packageName;
        public string packagePath;
        public string stagingPath;
        public string createdLocalTime;
        public string createdUtcTime;
        public string pid;
        public string launchVersion;
        public string unityVersion;
        public string operatingSystem;
        public bool is64BitOperatingSystem;
        public string launcherPath;
        public string launchArguments;
        public string installPath;
        public bool installPathExists;
        public string installPathStatus;
        public string interfaceUrl;
        public string remoteDownloadUrl;
        public string remoteUpdateUrl;
        public string resDownloadFile;
        public long totalUncompressedBytes;
        public int bootFailureCount;
        /// <summary>
        /// The privacy block and every list are created with the object, so a new manifest has
        /// empty lists rather than nulls. The summary builder still checks each list for null.
        /// </summary>
        public DiagnosticPrivacyInfo privacy = new DiagnosticPrivacyInfo();
        public List<DiagnosticCollectedFile> collectedFiles = new List<DiagnosticCollectedFile>();
        public List<DiagnosticMissingItem> missingItems = new List<DiagnosticMissingItem>();
        public List<DiagnosticFailureItem> failures = new List<DiagnosticFailureItem>();
        public List<DiagnosticSkippedItem> skippedItems = new List<DiagnosticSkippedItem>();
        public List<string> searchedDirectories = new List<string>();
        public List<string> notes = new List<string>();
    }

    [Serializable]
    public class DiagnosticPrivacyInfo
    {
        /// <summary>
        /// A new privacy block reports redaction as on, and holds placeholder text instead of a
        /// real user name, machine name and profile path.
        /// </summary>
        public bool redactionEnabled = true;
        public string userName = "<redacted>";
        public string machineName = "<redacted>";
        public string userProfile = "%USERPROFILE%";
        /// <summary>
        /// These are readable labels naming the kinds of data that are redacted. Nothing shown here
        /// matches them against data.
        /// </summary>
        public List<string> redactedFields = new List<string> { "Windows 用户名", "计算机名", "用户目录", "手机号", "token", "openId", "openKey", "password", "session", "ticket", "LaunchToClient", "URL 敏感查询参数" };
    }

    [Serializable]
    public class DiagnosticCollectedFile
    {
        public string category;
        public string packagePath;
        public string sourcePath;
        public string sourcePathHash;
        public long originalBytes;
        public long collectedBytes;
        public string lastWriteTimeUtc;
        public bool truncated;
        public string note;
    }

    [Serializable]
    public class DiagnosticMissingItem
    {
        public string category;
        public string path;
        public string reason;
    }

    [Serializable]
    public class DiagnosticFailureItem
    {
        public string category;
        public string operation;
        public string message;
    }

    [Serializable]
    public class DiagnosticSkippedItem
    {
        public string category;
        public string path;
        public string pathHash;
        public long bytes;
        public string lastWriteTimeUtc;
        /// <summary>
        /// The summary builder looks for the substring "dump" in this reason. When it finds it, it
        /// adds advice about oversized dumps left out of the zip.
        /// </summary>
        public string reason;
    }

    [Serializable]
    public class DiagnosticResourceState
    {
        public string installPath;
        public bool installPathExists;
        public string remoteDownloadUrl;
        public string remoteUpdateUrl;
        public string interfaceUrl;
        public string resDownloadFile;
        public List<DiagnosticResourceItem> items = new List<DiagnosticResourceItem>();
    }

    [Serializable]
    public class DiagnosticResourceItem
    {
        public string relativePath;
        public string type;
        /// <summary>
        /// The summary shows each item as present or missing from this flag. It adds a size only
        /// when bytes is above zero.
        /// </summary>
        public bool exists;
        public long bytes;
        public string lastWriteTimeUtc;
        public int childCount;
        public string note;
    }
}
