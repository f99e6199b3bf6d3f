/*
 * Loads the test line limit and the list of lobby interface environments from a Resources text
 * asset once per process, then answers line and environment queries from that cache. Every public
 * accessor calls EnsureLoaded first. The first call parses the asset, checks the global line
 * limit, and then validates the environments against that limit. Any failure leaves the defaults
 * in place with the configuration marked invalid. Validation trims and normalizes each environment
 * in place and rejects the whole list when any entry is bad or duplicated. Display names gain a
 * tag derived from the backend config name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RalroNor
{
    // 读取 Resources/NorlatraTestReleaseLines.json 中的测试线路上限与大厅接口环境配置。
    public static class LauncherTestReleaseLineSettings
    {
        public const int MinLine = 1;
        public const int DefaultMaxLine = 9;
        public const string DefaultInterfaceEnvironmentId = "itest";
        /// <summary>
        /// The global limit may not exceed 65535, the largest ushort value.
        /// </summary>
        private const int MaxEncodableLine = ushort.MaxValue;
        private const string BackendConfigNamePrefix = "新大厅接口配置";
        private const string ResourceName = "NorlatraTestReleaseLines";

        /// <summary>
        /// Set before loading begins, so a missing or broken asset is reported once and never
        /// retried; later calls see the defaults.
        /// </summary>
        private static bool loadAttempted;
        private static bool configurationValid;
        /// <summary>
        /// Stays at DefaultMaxLine unless a valid limit is read.
        /// </summary>
        private static int cachedMaxLine = DefaultMaxLine;
        private static LauncherTestInterfaceEnvironment[] cachedEnvironments = Array.Empty<LauncherTestInterfaceEnvironment>();

        public static int MaxLine
        {
            get
            {
                EnsureLoaded();
                return cachedMaxLine;
            }
        }

        public static LauncherTestInterfaceEnvironment[] InterfaceEnvironments
        {
            get
            {
                EnsureLoaded();
                return cachedEnvironments;
            }
        }

        /// <summary>
        /// False when loading failed or when validation left no environments; MaxLine may still
        /// return a default in that case.
        /// </summary>
        public static bool IsConfigurationValid
        {
            get
            {
                EnsureLoaded();
                return configurationValid;
            }
        }

        /// <summary>
        /// Checks only the global range and ignores any per-environment limit;
        /// IsValidLine(environment, line) applies that limit.
        /// </summary>
        public static bool IsValidLine(int line)
        {
            return line >= MinLine && line <= MaxLine;
        }

        /// <summary>
        /// 解析某个接口环境实际可用的客户端最大线路。
        /// 环境自身设置了 maxClientLine 时优先使用它，否则使用配置中的全局最大线路。
        /// </summary>
        public static int GetMaxLine(LauncherTestInterfaceEnvironment environment)
        {
            if (environment == null)
            {
                return MaxLine;
            }

            int environmentMaxLine = environment.maxClientLine;
            return environmentMaxLine > 0 ? environmentMaxLine : MaxLine;
        }

        /// <summary>
        /// A null environment makes every line invalid, unlike GetMaxLine, which falls back to the
        /// global limit for null.
        /// </summary>
        public static bool IsValidLine(LauncherTestInterfaceEnvironment environment, int line)
        {
            return environment != null && line >= MinLine && line <= GetMaxLine(environment);
        }

        public static string GetEnvironmentDisplayName(LauncherTestInterfaceEnvironment environment)
        {
            if (environment == null)
            {
                return string.Empty;
            }

            // A display name "Test" whose config is the prefix plus "2" becomes "Test【接口2】".
            return environment.displayName + GetInterfaceConfigTag(environment.backendConfigSvn);
        }

        public static bool TryGetEnvironment(string environmentId, out LauncherTestInterfaceEnvironment environment)
        {
            EnsureLoaded();
            // The input is trimmed and null-safe and the match ignores case. Validation keeps ids
            // unique, so at most one environment can match.
            string normalized = (environmentId ?? string.Empty).Trim();
            for (int i = 0; i < cachedEnvironments.Length; i++)
            {
                LauncherTestInterfaceEnvironment item = cachedEnvironments[i];
                if (string.Equals(item.id, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    environment = item;
                    return true;
                }
            }

            environment = null;
            return false;
        }


        /// <summary>
        /// Unlike TryGetEnvironment, the id is not trimmed. Returns the array position, or -1 when
        /// nothing matches.
        /// </summary>
        public static int GetEnvironmentIndex(string environmentId)
        {
            EnsureLoaded();
            for (int i = 0; i < cachedEnvironments.Length; i++)
            {
                if (string.Equals(cachedEnvironments[i].id, environmentId, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }


        private static void EnsureLoaded()
        {
            if (loadAttempted)
            {
                return;
            }

            loadAttempted = true;
            // Resources.Load takes the asset name without its extension.
            TextAsset asset = Resources.Load<TextAsset>(ResourceName);
            if (asset == null)
            {
                Debug.LogError("[LauncherTestReleaseLineSettings] 未找到 Resources/NorlatraTestReleaseLines.json，测试接口环境不可用");
                return;
            }

            try
            {
                ConfigData data = JsonUtility.FromJson<ConfigData>(asset.text);
                if (data == null)
                {
                    Debug.LogError("[LauncherTestReleaseLineSettings] 配置内容为空，测试接口环境不可用");
                    return;
                }

                // When both fields are set they must agree; one set and the other zero is allowed.
                if (data.maxClientLine > 0 && data.maxLine > 0 && data.maxClientLine != data.maxLine)
                {
                    Debug.LogError("[LauncherTestReleaseLineSettings] maxClientLine 与兼容字段 maxLine 不一致，测试接口环境不可用");
                    return;
                }

                // maxClientLine 优先，maxLine 为兼容字段。
                int configMaxLine = data.maxClientLine > 0 ? data.maxClientLine : data.maxLine;
                // Rejects a limit of zero (neither field set), negative values, and anything over
                // 65535.
                if (configMaxLine < MinLine || configMaxLine > MaxEncodableLine)
                {
                    Debug.LogError("[LauncherTestReleaseLineSettings] maxClientLine 无效，测试接口环境不可用");
                    return;
                }

                // The global limit is stored before the environments are validated, because
                // validation compares each environment's own limit against cachedMaxLine.
                cachedMaxLine = configMaxLine;
                cachedEnvironments = ValidateEnvironments(data.interfaceEnvironments);
                // The configuration counts as valid only when at least one environment passed
                // validation.
                configurationValid = cachedEnvironments.Length > 0;
            }
            catch (Exception exception)
            {
                // Parse errors from JsonUtility land here and leave the defaults untouched.
                Debug.LogError("[LauncherTestReleaseLineSettings] 读取配置失败：" + exception.Message);
            }
        }

        private static LauncherTestInterfaceEnvironment[] ValidateEnvironments(LauncherTestInterfaceEnvironment[] environments)
        {
            // An absent or empty list yields no environments, which leaves the configuration
            // invalid.
            if (environments == null || environments.Length == 0)
            {
                Debug.LogError("[LauncherTestReleaseLineSettings] 未登记大厅接口环境");
                return Array.Empty<LauncherTestInterfaceEnvironment>();
            }

            List<LauncherTestInterfaceEnvironment> validated = new(environments.Length);
            HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < environments.Length; i++)
            {
                LauncherTestInterfaceEnvironment source = environments[i];
                // Null entries are dropped silently, while any other bad entry voids the whole
                // list.
                if (source == null)
                {
                    continue;
                }

                // Fields are trimmed on the deserialized objects themselves, so the returned array
                // holds these same modified instances. Update and download URLs also lose their
                // trailing slashes, whereas the interface URL gains one later.
                source.id = (source.id ?? string.Empty).Trim();
                source.displayName = (source.displayName ?? string.Empty).Trim();
                source.interfaceUrl = (source.interfaceUrl ?? string.Empty).Trim();
                source.backendConfigSvn = (source.backendConfigSvn ?? string.Empty).Trim();
                source.resourceRoot = (source.resourceRoot ?? string.Empty).Trim();
                source.updateUrl = (source.updateUrl ?? string.Empty).Trim().TrimEnd('/');
                source.downloadUrl = (source.downloadUrl ?? string.Empty).Trim().TrimEnd('/');
                source.legacyEnvironmentKeyPrefix = (source.legacyEnvironmentKeyPrefix ?? string.Empty).Trim();
                source.legacyLauncherPrefix = (source.legacyLauncherPrefix ?? string.Empty).Trim();
                source.legacyInstallSuffix = (source.legacyInstallSuffix ?? string.Empty).Trim();

                // The id and resourceRoot must be non-empty safe segments, unique
                // case-insensitively across the list. A per-environment limit of 0 means the
                // global limit applies, and the limit may not exceed it. Update and download URLs
                // are optional but must be http(s) when present; the interface URL is required.
                if (!IsSafeSegment(source.id)
                    || string.IsNullOrEmpty(source.displayName)
                    || !IsSafeSegment(source.resourceRoot)
                    || source.maxClientLine < 0
                    || source.maxClientLine > cachedMaxLine
                    || !string.IsNullOrEmpty(source.updateUrl) && !TryNormalizeInterfaceUrl(source.updateUrl, out _)
                    || !string.IsNullOrEmpty(source.downloadUrl) && !TryNormalizeInterfaceUrl(source.downloadUrl, out _)
                    || !TryNormalizeInterfaceUrl(source.interfaceUrl, out string normalizedUrl)
                    || !ids.Add(source.id)
                    || !roots.Add(source.resourceRoot))
                {
                    Debug.LogError("[LauncherTestReleaseLineSettings] 大厅接口环境配置无效或重复：" + source.id);
                    return Array.Empty<LauncherTestInterfaceEnvironment>();
                }

                // The interface URL is stored in its normalized form, with a trailing slash.
                source.interfaceUrl = normalizedUrl;
                validated.Add(source);
            }

            return validated.ToArray();
        }

        private static bool TryNormalizeInterfaceUrl(string value, out string normalizedUrl)
        {
            normalizedUrl = string.Empty;
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrEmpty(uri.Host))
            {
                return false;
            }

            normalizedUrl = value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
            return true;
        }

        private static string GetInterfaceConfigTag(string backendConfigSvn)
        {
            string config = (backendConfigSvn ?? string.Empty).Trim();
            // The bare prefix counts as interface 1, and the prefix followed by a positive integer
            // N yields tag N. Anything else, including zero, a non-number or another name, yields
            // no tag.
            if (string.Equals(config, BackendConfigNamePrefix, StringComparison.Ordinal))
            {
                return "【接口1】";
            }

            if (!config.StartsWith(BackendConfigNamePrefix, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            string suffix = config.Substring(BackendConfigNamePrefix.Length);
            return int.TryParse(suffix, out int number) && number > 0
                ? string.Format("【接口{0}】", number)
                : string.Empty;
        }

        private static bool IsSafeSegment(string value)
        {
            // Allows only ASCII letters, digits, '-' and '_', so an empty value, spaces or
            // non-ASCII letters all fail.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool safe = c >= 'a' && c <= 'z'
                    || c >= 'A' && c <= 'Z'
                    || c >= '0' && c <= '9'
                    || c == '-' || c == '_';
                if (!safe)
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Shape read by JsonUtility. Both limit fields default to 0 when absent, and the loader
        /// treats 0 as unset.
        /// </summary>
        [Serializable]
        private sealed class ConfigData
        {
            public int maxClientLine;
            public int maxLine;
            public LauncherTestInterfaceEnvironment[] interfaceEnvironments = Array.Empty<LauncherTestInterfaceEnvironment>();
        }
    }

    /// <summary>
    /// One lobby interface environment as read from the config. After validation, id and
    /// resourceRoot are safe segments, interfaceUrl ends in "/", and a maxClientLine of 0 defers to
    /// the global limit.
    /// </summary>
    [Serializable]
    public sealed class LauncherTestInterfaceEnvironment
    {
        public string id;
        public string displayName;
        public string interfaceUrl;
        public string backendConfigSvn;
        public string resourceRoot;
        public int maxClientLine;
        public string updateUrl;
        public string downloadUrl;
        public string legacyEnvironmentKeyPrefix;
        public string legacyLauncherPrefix;
        public string legacyInstallSuffix;
    }
}
