/*
 * Sets up the crash-reporting agent once before the first scene loads, tagging reports with the
 * launch version and, when the registry holds one, the last user ID. It also gives the launcher
 * one call that reports a terminal failure to both the Unity log and that agent.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace RalroNor.Diagnostics
{
    internal static class LauncherCrashSight
    {
        private const string AppId = "YOUR_CRASHSIGHT_APP_ID";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            // Returns early if the agent is already initialized, so the configuration below runs
            // at most once.
            if (CrashSightAgent.IsInitialized) return;
            CrashSightAgent.ConfigDebugMode(false);
            CrashSightAgent.SetAppVersion(Global.ReadDiagnosticLaunchVersion());
            CrashSightAgent.ConfigCrashServerUrl("pc.crashsight.qq.com");
            CrashSightAgent.InitWithAppId(AppId, false);

            int userId;
            // The user ID is attached only after InitWithAppId, and only when the registry lookup
            // found a positive value.
            if (GamePlayerPrefs.TryGetLastUserId(out userId))
                CrashSightAgent.SetUserId(userId.ToString(
                    CultureInfo.InvariantCulture));
        }

        internal static void FinalFailure(string stage, string reason)
        {
            try
            {
                // The reason is redacted before it is trimmed or logged. A null reason becomes
                // "unknown", and a 5000-character message keeps only its first 2048 characters.
                string message = PrivacyRedactor.Redact(reason ?? "unknown");
                if (message.Length > 2048) message = message.Substring(0, 2048);
                UnityEngine.Debug.LogWarning("[LauncherFailure] " + stage +
                    ": " + message);
                if (CrashSightAgent.IsInitialized)
                    CrashSightAgent.ReportException(
                        "Launcher." + stage, message, Environment.StackTrace);
            }
            catch (Exception e)
            {
                // Only the exception's type name is logged here, not its message.
                UnityEngine.Debug.LogWarning(
                    "[LauncherFailure] reporting failed: " +
                    e.GetType().Name);
            }
        }
    }
}
