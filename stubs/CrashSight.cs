// Stand-in for CrashSight's CrashSightAgent, the crash-report service's client: it keeps the
// set-up it is given and writes each reported exception to the console and to
// CrashSight-reports.log beside Player.log instead of sending it.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public static class CrashSightAgent
{
    private static string appId;
    private static string appVersion;
    private static string serverUrl;
    private static string userId;

    public static bool IsInitialized { get; private set; }

    public static void ConfigDebugMode(bool enable)
    {
    }

    public static void SetAppVersion(string version)
    {
        appVersion = version;
    }

    public static void ConfigCrashServerUrl(string url)
    {
        serverUrl = url;
    }

    public static void InitWithAppId(string id, bool isDebug)
    {
        appId = id;
        IsInitialized = true;
    }

    public static void SetUserId(string id)
    {
        userId = id;
    }

    public static void ReportException(string name, string message, string stackTrace)
    {
        var report = new StringBuilder()
            .AppendLine("[CrashSight] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + name)
            .AppendLine("app=" + appId + " version=" + appVersion + " user=" + userId + " server=" + serverUrl)
            .AppendLine(message)
            .AppendLine(stackTrace)
            .ToString();
        Console.Write(report);
        File.AppendAllText(Path.Combine(Application.persistentDataPath, "CrashSight-reports.log"), report);
    }
}
