/*
 * Turns a JSON list of build records into per-line build status, keyed by environment id and
 * client line. ParseRecords first rejects incomplete lists. It then reads each record's fields
 * through ReadText, ReadTime and the link helpers, and maps the record's server name and line onto
 * an environment registered in LauncherTestReleaseLineSettings, skipping records that map to
 * nothing valid. When several records share a key, one entry survives, chosen by latest build time
 * and then latest update time, and it carries a count of all of them. GetKey builds the same key
 * that callers use for lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalroNor
{
    internal sealed class LauncherTestLineBuildInfo
    {
        public string Branch;
        public string Owner;
        public string Result;
        public DateTimeOffset? BuildTime;
        public DateTimeOffset? UpdatedAt;
        public string BuildMachine;
        public string JenkinsUrl;
        /// <summary>
        /// Number of records collapsed into this entry. It starts at 1 and ParseRecords raises it
        /// for each further record with the same key.
        /// </summary>
        public int RecordCount = 1;

        /// <summary>
        /// True only when the last build result text equals the success literal exactly, so an
        /// empty or missing result reads as not succeeded.
        /// </summary>
        public bool Succeeded
        {
            get { return Result == "成功"; }
        }

        /// <summary>
        /// The line is formatted with the invariant culture so the key text does not vary with
        /// locale, e.g. ("itest", 3) gives "itest/3".
        /// </summary>
        public static string GetKey(string environmentId, int line)
        {
            return environmentId + "/" + line.ToString(CultureInfo.InvariantCulture);
        }

        public static Dictionary<string, LauncherTestLineBuildInfo> ParseRecords(string json)
        {
            // Dates are left as strings here so that ReadTime alone decides how they are parsed.
            JObject root = JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None
            });
            JArray records = root?["records"] as JArray;
            // The whole response is refused when records is absent, when has_more is true, or when
            // a present count differs from the array length, so a partial page never yields a
            // partial result.
            if (records == null || (bool?)root["has_more"] == true || ((root["count"] != null) && (int)root["count"] != records.Count))
            {
                throw new JsonException("打包信息服务未返回完整的 records 列表");
            }

            // Keys compare case-insensitively, matching the case-insensitive environment lookup.
            Dictionary<string, LauncherTestLineBuildInfo> result = new(StringComparer.OrdinalIgnoreCase);
            foreach (JToken recordToken in records)
            {
                JObject fields = recordToken["fields"] as JObject;
                if (fields == null)
                {
                    throw new JsonException("打包记录缺少 fields");
                }

                string interfaceName = ReadText(fields["接口服务器"]);
                // The environment id is the leading run of ASCII letters and digits in the server
                // name; for "itest-2" the loop stops at '-' and the id is "itest".
                int nameIndex = 0;
                while (nameIndex < interfaceName.Length
                    && (interfaceName[nameIndex] >= 'a' && interfaceName[nameIndex] <= 'z'
                        || interfaceName[nameIndex] >= 'A' && interfaceName[nameIndex] <= 'Z'
                        || interfaceName[nameIndex] >= '0' && interfaceName[nameIndex] <= '9'))
                {
                    nameIndex++;
                }

                LauncherTestInterfaceEnvironment environment;
                // Records are skipped, not treated as errors, when the environment is unknown, the
                // line is not numeric, or the line falls outside that environment's 1..max range.
                if (!LauncherTestReleaseLineSettings.TryGetEnvironment(interfaceName.Substring(0, nameIndex), out environment)
                    || !int.TryParse(ReadText(fields["客户端线路"]), out int line)
                    || !LauncherTestReleaseLineSettings.IsValidLine(environment, line))
                {
                    continue;
                }

                string buildMachine = ReadText(fields["上次实际打包机"]);
                // When no actual build machine is recorded, the configured machine is shown with a
                // marker suffix; when neither is present, the value is empty.
                if (string.IsNullOrEmpty(buildMachine))
                {
                    string configured = ReadText(fields["打包机"]);
                    buildMachine = string.IsNullOrEmpty(configured) ? "" : configured + "（配置）";
                }

                LauncherTestLineBuildInfo info = new()
                {
                    Branch = ReadLinkText(ReadText(fields["分支名"])),
                    Owner = ReadText(fields["前端管理者（修改前询问）"]),
                    Result = ReadText(fields["上次打包结果"]),
                    BuildTime = ReadTime(fields["最后打包时间"]),
                    UpdatedAt = ReadTime(fields["最后更新时间"]),
                    BuildMachine = buildMachine,
                    JenkinsUrl = ReadLinkUrl(ReadText(fields["Jenkins 打包链接"]))
                };
                string key = GetKey(environment.id, line);
                // For a duplicate key the later build time wins, and Nullable.Compare orders null
                // before any time. On equal build times the later update time wins. A tie on both
                // keeps the earlier entry, whose count is still raised.
                if (result.TryGetValue(key, out LauncherTestLineBuildInfo previous))
                {
                    int count = previous.RecordCount + 1;
                    int compare = Nullable.Compare(info.BuildTime, previous.BuildTime);
                    if (compare < 0 || (compare == 0 && Nullable.Compare(info.UpdatedAt, previous.UpdatedAt) <= 0))
                    {
                        info = previous;
                    }

                    info.RecordCount = count;
                }

                result[key] = info;
            }

            return result;
        }

        private static string ReadText(JToken value)
        {
            // Multi-value fields contribute only their first element; an empty array, a missing
            // token or JSON null all become an empty string.
            if (value is JArray array)
            {
                value = array.Count > 0 ? array[0] : null;
            }
            return value != null && value.Type != JTokenType.Null ? value.ToString().Trim() : "";
        }

        private static DateTimeOffset? ReadTime(JToken value)
        {
            // Any text that does not parse under the invariant culture, including an empty string,
            // yields null rather than an exception.
            if (!DateTimeOffset.TryParse(ReadText(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset result))
            {
                return null;
            }

            return result;
        }

        private static string ReadLinkText(string value)
        {
            int separator = value.IndexOf("](", StringComparison.Ordinal);
            if (!value.StartsWith("[", StringComparison.Ordinal) || separator <= 0 || !value.EndsWith(")", StringComparison.Ordinal))
            {
                return value;
            }

            return value.Substring(1, separator - 1);
        }

        private static string ReadLinkUrl(string value)
        {
            int separator = value.IndexOf("](", StringComparison.Ordinal);
            // For "[a](u)" the separator is at 2, so the substring starts at 4 with length 6-2-3 =
            // 1 and gives "u". Plain text skips extraction. In both cases only an absolute http or
            // https URL survives; anything else becomes empty.
            if (value.StartsWith("[", StringComparison.Ordinal) && separator > 0 && value.EndsWith(")", StringComparison.Ordinal))
            {
                value = value.Substring(separator + 2, value.Length - separator - 3);
            }

            return Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    ? value
                    : "";
        }
    }
}
