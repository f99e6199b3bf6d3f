/*
 * Converts between a test selection (a registered interface environment plus a client resource
 * line) and one integer channel, and derives the launcher marker, install folder suffix, update,
 * download and interface URLs from either form. The three environments with legacy ids ("itest",
 * "yytest", "itest2") keep a fixed old numbering, and every other registered environment gets an
 * encoded channel. Each int-based helper first decodes through TryGetSelection and then calls its
 * environment-based overload, which checks the line against LauncherTestReleaseLineSettings.
 * Channel 3 is handled before decoding as the direct install. TryValidateClientCompatibility scans
 * the game's Assembly-CSharp.dll to confirm that the client can read the new marker.
 */
using System;
using System.IO;
using System.Text;

namespace RalroNor
{
    /// <summary>
    /// Launcher 与游戏共用的测试环境口径。
    /// </summary>
    public static class LauncherTestEnvironment
    {
        /// <summary>
        /// MinLine is a compile-time constant copied from the settings, while MaxLine below is read
        /// from the settings on every access.
        /// </summary>
        public const int MinLine = LauncherTestReleaseLineSettings.MinLine;

        private const int ExtendedChannelStart = 8;
        /// <summary>
        /// Bit 30 marks an encoded channel and keeps it a positive int.
        /// </summary>
        private const int EncodedChannelFlag = 1 << 30;
        /// <summary>
        /// Encoded layout: bits 16–29 hold environment index + 1 (14 bits, see the mask), and the
        /// low 16 bits hold the line.
        /// </summary>
        private const int EncodedEnvironmentShift = 16;
        private const int EncodedEnvironmentMask = 0x3FFF;
        private const int EncodedLineMask = 0xFFFF;

        public static int MaxLine
        {
            get
            {
                return LauncherTestReleaseLineSettings.MaxLine;
            }
        }

        /// <summary>
        /// Throws for an unregistered environment or an invalid line, so every channel it returns
        /// decodes again through TryGetSelection.
        /// </summary>
        public static int GetChannel(string environmentId, int line)
        {
            LauncherTestInterfaceEnvironment environment;
            if (!LauncherTestReleaseLineSettings.TryGetEnvironment(environmentId, out environment))
            {
                throw new ArgumentException("未登记大厅接口环境：" + environmentId, "environmentId");
            }

            if (!LauncherTestReleaseLineSettings.IsValidLine(environment, line))
            {
                throw new ArgumentOutOfRangeException("line", line, "该环境不支持此客户端资源线");
            }

            LauncherTestEnvironmentFamily legacyFamily;
            if (TryGetLegacyFamily(environment.id, out legacyFamily))
            {
                return GetLegacyChannel(legacyFamily, line);
            }

            // The index is stored plus one, so index 0 still leaves a non-zero environment field;
            // rejecting index >= 0x3FFF keeps index + 1 within the 14-bit mask.
            int environmentIndex = LauncherTestReleaseLineSettings.GetEnvironmentIndex(environment.id);
            if (environmentIndex < 0 || environmentIndex >= EncodedEnvironmentMask)
            {
                throw new InvalidOperationException("大厅接口环境数量超出 Launcher 可编码范围");
            }

            return EncodedChannelFlag
                | ((environmentIndex + 1) << EncodedEnvironmentShift)
                | line;
        }

        /// <summary>
        /// Goes through the family's legacy id, so it throws if that id is not registered.
        /// </summary>
        public static int GetChannel(LauncherTestEnvironmentFamily family, int line)
        {
            return GetChannel(GetLegacyEnvironmentId(family), line);
        }

        private static int GetLegacyChannel(LauncherTestEnvironmentFamily family, int line)
        {
            if (line == 1)
            {
                switch (family)
                {
                    case LauncherTestEnvironmentFamily.Product:
                        return 4;
                    case LauncherTestEnvironmentFamily.Operating:
                        return 2;
                    default:
                        return 1;
                }
            }

            if (line == 2)
            {
                switch (family)
                {
                    case LauncherTestEnvironmentFamily.Product:
                        return 7;
                    case LauncherTestEnvironmentFamily.Operating:
                        return 6;
                    default:
                        return 5;
                }
            }

            int offset = (line - 3) * 3 + (int)family;
            return ExtendedChannelStart + offset;
        }

        public static bool TryGetSelection(int channel, out LauncherTestInterfaceEnvironment environment, out int line)
        {
            LauncherTestEnvironmentFamily legacyFamily;
            // Legacy numbers are checked first. A registered legacy environment therefore always
            // maps to its old number, never to an encoded channel; its line must be valid for it.
            if (TryGetLegacySelection(channel, out legacyFamily, out line))
            {
                return LauncherTestReleaseLineSettings.TryGetEnvironment(GetLegacyEnvironmentId(legacyFamily), out environment)
                    && LauncherTestReleaseLineSettings.IsValidLine(environment, line);
            }

            if ((channel & EncodedChannelFlag) != 0)
            {
                int environmentIndex = ((channel >> EncodedEnvironmentShift) & EncodedEnvironmentMask) - 1;
                line = channel & EncodedLineMask;
                LauncherTestInterfaceEnvironment[] environments =
                    LauncherTestReleaseLineSettings.InterfaceEnvironments;
                // A channel encoded against an older environment list can fail here once the list
                // or its valid lines change.
                if (environmentIndex >= 0
                    && environmentIndex < environments.Length
                    && LauncherTestReleaseLineSettings.IsValidLine(environments[environmentIndex], line))
                {
                    environment = environments[environmentIndex];
                    return true;
                }
            }

            // Both out values are reset so callers never see partly decoded data.
            environment = null;
            line = 0;
            return false;
        }

        public static bool TryGetEnvironment(int channel, out LauncherTestEnvironmentFamily family, out int line)
        {
            LauncherTestInterfaceEnvironment environment;
            if (TryGetSelection(channel, out environment, out line)
                && TryGetLegacyFamily(environment.id, out family))
            {
                return true;
            }

            family = LauncherTestEnvironmentFamily.Product;
            line = 0;
            return false;
        }

        /// <summary>
        /// Channel 3 is not a test channel, because it is neither a legacy number nor has the
        /// encoded flag set.
        /// </summary>
        public static bool IsTestChannel(int channel)
        {
            LauncherTestInterfaceEnvironment environment;
            int line;
            return TryGetSelection(channel, out environment, out line);
        }

        public static bool IsFamily(int channel, LauncherTestEnvironmentFamily expectedFamily)
        {
            LauncherTestEnvironmentFamily family;
            int line;
            return TryGetEnvironment(channel, out family, out line) && family == expectedFamily;
        }

        public static string GetDisplayName(LauncherTestInterfaceEnvironment environment, int line)
        {
            return LauncherTestReleaseLineSettings.GetEnvironmentDisplayName(environment) + " / 客户端线" + line;
        }

        /// <summary>
        /// If the legacy id is not registered, the raw id stands in for the display name.
        /// </summary>
        public static string GetDisplayName(LauncherTestEnvironmentFamily family, int line)
        {
            LauncherTestInterfaceEnvironment environment;
            string legacyEnvironmentId = GetLegacyEnvironmentId(family);
            if (LauncherTestReleaseLineSettings.TryGetEnvironment(legacyEnvironmentId, out environment))
            {
                return GetDisplayName(environment, line);
            }

            return legacyEnvironmentId + " / 客户端线" + line;
        }

        public static string GetLauncherMarker(int channel)
        {
            // The direct channel is checked before decoding, because it never resolves to an
            // environment.
            if (channel == 3)
            {
                return "DIRECT=TRUE";
            }

            LauncherTestInterfaceEnvironment environment;
            int line;
            if (!TryGetSelection(channel, out environment, out line))
            {
                return string.Empty;
            }

            return GetLauncherMarker(environment, line);
        }

        /// <summary>
        /// Returns empty for an invalid line instead of throwing, unlike GetRemoteUpdateUrl.
        /// </summary>
        public static string GetLauncherMarker(LauncherTestInterfaceEnvironment environment, int line)
        {
            if (!LauncherTestReleaseLineSettings.IsValidLine(environment, line))
            {
                return string.Empty;
            }

            string marker = "LYDR_INTERFACE_ENV=" + environment.id + "-LYDR_CLIENT_LINE=" + line;
            if (!string.IsNullOrEmpty(environment.legacyLauncherPrefix))
            {
                marker += "-" + environment.legacyLauncherPrefix
                    + (line == MinLine ? string.Empty : line.ToString())
                    + "=TRUE";
            }

            return marker;
        }

        public static string GetInstallSuffix(int channel)
        {
            if (channel == 3)
            {
                return "_direct";
            }

            LauncherTestInterfaceEnvironment environment;
            int line;
            if (!TryGetSelection(channel, out environment, out line))
            {
                return string.Empty;
            }

            return GetInstallSuffix(environment, line);
        }

        public static string GetInstallSuffix(LauncherTestInterfaceEnvironment environment, int line)
        {
            if (!LauncherTestReleaseLineSettings.IsValidLine(environment, line))
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(environment.legacyInstallSuffix))
            {
                return "_" + environment.legacyInstallSuffix
                    + (line == MinLine ? string.Empty : line.ToString());
            }

            return "_" + environment.id + "_r" + line;
        }

        /// <summary>
        /// A null name is treated as empty. The first suffix that matches, compared
        /// case-insensitively, is stripped: "_direct" first, then lines from MaxLine down, and
        /// within a line environments in registration order. On no match the whole name is returned
        /// with false.
        /// </summary>
        public static bool TryStripInstallSuffix(string folderName, out string baseFolderName)
        {
            string safeFolderName = folderName ?? string.Empty;
            if (safeFolderName.EndsWith("_direct", StringComparison.OrdinalIgnoreCase))
            {
                baseFolderName = safeFolderName.Substring(0, safeFolderName.Length - "_direct".Length);
                return true;
            }

            for (int line = MaxLine; line >= MinLine; line--)
            {
                LauncherTestInterfaceEnvironment[] environments =
                    LauncherTestReleaseLineSettings.InterfaceEnvironments;
                for (int index = 0; index < environments.Length; index++)
                {
                    if (!LauncherTestReleaseLineSettings.IsValidLine(environments[index], line))
                    {
                        continue;
                    }

                    // The suffix is built through a channel round trip, so it matches exactly what
                    // GetInstallSuffix(int) produces for that selection.
                    string suffix = GetInstallSuffix(GetChannel(environments[index].id, line));
                    if (!safeFolderName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    baseFolderName = safeFolderName.Substring(0, safeFolderName.Length - suffix.Length);
                    return true;
                }
            }

            baseFolderName = safeFolderName;
            return false;
        }

        public static string GetRemoteUpdateUrl(int channel)
        {
            LauncherTestInterfaceEnvironment environment;
            int line;
            // Channels that do not resolve fall back to a fixed default URL instead of an error.
            return TryGetSelection(channel, out environment, out line)
                ? GetRemoteUpdateUrl(environment, line)
                : "https://update.lobbygame.example/update";
        }

        /// <summary>
        /// Throws when the line is invalid. An explicit updateUrl wins for every line. Otherwise
        /// the folder is "update" at MinLine and "update" plus the line number otherwise, for
        /// example ".../root/update2" under resourceRoot "root".
        /// </summary>
        public static string GetRemoteUpdateUrl(LauncherTestInterfaceEnvironment environment, int line)
        {
            if (!LauncherTestReleaseLineSettings.IsValidLine(environment, line))
            {
                throw new ArgumentException("大厅接口环境或客户端资源线无效");
            }

            if (!string.IsNullOrEmpty(environment.updateUrl))
            {
                return environment.updateUrl;
            }

            string resourceFolder = line == MinLine
                ? "update"
                : "update" + line;
            return "http://updatetest.lobbygame.example/" + environment.resourceRoot + "/" + resourceFolder;
        }

        public static string GetRemoteDownloadUrl(int channel)
        {
            LauncherTestInterfaceEnvironment environment;
            int line;
            return TryGetSelection(channel, out environment, out line)
                ? GetRemoteDownloadUrl(environment)
                : "https://dl.lobbygame.example/download";
        }

        /// <summary>
        /// The download location depends only on the environment, so the line decoded by the int
        /// overload is not used.
        /// </summary>
        public static string GetRemoteDownloadUrl(LauncherTestInterfaceEnvironment environment)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }

            if (!string.IsNullOrEmpty(environment.downloadUrl))
            {
                return environment.downloadUrl;
            }

            return "http://updatetest.lobbygame.example/" + environment.resourceRoot + "/download";
        }

        public static string GetInterfaceUrl(int channel)
        {
            LauncherTestInterfaceEnvironment environment;
            int line;
            return TryGetSelection(channel, out environment, out line)
                ? GetInterfaceUrl(environment)
                : string.Empty;
        }

        public static string GetInterfaceUrl(LauncherTestInterfaceEnvironment environment)
        {
            // Trailing slashes are trimmed so callers can append paths with their own separator.
            return environment == null ? string.Empty : environment.interfaceUrl.TrimEnd('/');
        }

        public static bool TryValidateClientCompatibility(
            int channel,
            string executablePath,
            out string error)
        {
            LauncherTestInterfaceEnvironment environment;
            int line;
            // Unresolvable channels and environments that have a legacy launcher prefix pass
            // without any file check.
            if (!TryGetSelection(channel, out environment, out line) || !string.IsNullOrEmpty(environment.legacyLauncherPrefix))
            {
                error = string.Empty;
                return true;
            }

            // The path follows the Unity data-folder layout. Example: "C:\Game\Lobby.exe" gives
            // "C:\Game\Lobby_Data\Managed\Assembly-CSharp.dll".
            string executableDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty;
            string dataDirectoryName = Path.GetFileNameWithoutExtension(executablePath) + "_Data";
            string assemblyPath = Path.Combine(
                executableDirectory,
                dataDirectoryName,
                "Managed",
                "Assembly-CSharp.dll");
            if (!File.Exists(assemblyPath))
            {
                error = "当前客户端无法确认是否支持新大厅接口环境，请更新客户端后重试。缺少："
                    + assemblyPath;
                return false;
            }

            try
            {
                // The client must contain the marker key "LYDR_INTERFACE_ENV" that
                // GetLauncherMarker emits. Any I/O exception below becomes an error message
                // instead of propagating.
                if (!FileContainsToken(assemblyPath, "LYDR_INTERFACE_ENV"))
                {
                    error = "当前客户端版本不支持大厅接口环境 “"
                        + environment.displayName
                        + "”，请选择 ITest、ITest 2、YYTest 或更新客户端。";
                    return false;
                }
            }
            catch (Exception exception)
            {
                error = "检查客户端大厅接口协议失败：" + exception.Message;
                return false;
            }

            error = string.Empty;
            return true;
        }

        private static bool FileContainsToken(string filePath, string token)
        {
            // Tries the single-byte form first and then UTF-16LE, the encoding .NET metadata uses
            // for string literals. A miss therefore reads the file twice.
            return FileContainsBytes(filePath, Encoding.ASCII.GetBytes(token))
                || FileContainsBytes(filePath, Encoding.Unicode.GetBytes(token));
        }

        /// <summary>
        /// Streams the file in 64 KB chunks. Because matched persists across reads, a token split
        /// between two chunks is still found.
        /// </summary>
        private static bool FileContainsBytes(string filePath, byte[] expected)
        {
            byte[] buffer = new byte[65536];
            int matched = 0;
            using (FileStream stream = File.OpenRead(filePath))
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int index = 0; index < read; index++)
                    {
                        byte value = buffer[index];
                        if (value == expected[matched])
                        {
                            matched++;
                            if (matched == expected.Length)
                            {
                                return true;
                            }
                            continue;
                        }

                        // On a mismatch the match restarts at 1 if this byte begins the token,
                        // otherwise at 0.
                        matched = value == expected[0] ? 1 : 0;
                    }
                }
            }

            return false;
        }

        private static bool TryGetLegacySelection(int channel, out LauncherTestEnvironmentFamily family, out int line)
        {
            switch (channel)
            {
                case 4:
                    family = LauncherTestEnvironmentFamily.Product;
                    line = 1;
                    return true;
                case 2:
                    family = LauncherTestEnvironmentFamily.Operating;
                    line = 1;
                    return true;
                case 1:
                    family = LauncherTestEnvironmentFamily.ExtraSpare;
                    line = 1;
                    return true;
                case 7:
                    family = LauncherTestEnvironmentFamily.Product;
                    line = 2;
                    return true;
                case 6:
                    family = LauncherTestEnvironmentFamily.Operating;
                    line = 2;
                    return true;
                case 5:
                    family = LauncherTestEnvironmentFamily.ExtraSpare;
                    line = 2;
                    return true;
                default:
                    int offset = channel - ExtendedChannelStart;
                    if (offset >= 0 && offset <= (MaxLine - 3) * 3 + 2)
                    {
                        line = offset / 3 + 3;
                        family = (LauncherTestEnvironmentFamily)(offset % 3);
                        return true;
                    }

                    family = LauncherTestEnvironmentFamily.Product;
                    line = 0;
                    return false;
            }
        }

        private static bool TryGetLegacyFamily(string environmentId, out LauncherTestEnvironmentFamily family)
        {
            // Ids are compared case-insensitively. Any other id returns false with Product as a
            // placeholder.
            if (string.Equals(environmentId, "itest", StringComparison.OrdinalIgnoreCase))
            {
                family = LauncherTestEnvironmentFamily.Product;
                return true;
            }
            if (string.Equals(environmentId, "yytest", StringComparison.OrdinalIgnoreCase))
            {
                family = LauncherTestEnvironmentFamily.Operating;
                return true;
            }
            if (string.Equals(environmentId, "itest2", StringComparison.OrdinalIgnoreCase))
            {
                family = LauncherTestEnvironmentFamily.ExtraSpare;
                return true;
            }

            family = LauncherTestEnvironmentFamily.Product;
            return false;
        }

        private static string GetLegacyEnvironmentId(LauncherTestEnvironmentFamily family)
        {
            // Any family value other than Operating or ExtraSpare maps to "itest".
            switch (family)
            {
                case LauncherTestEnvironmentFamily.Operating:
                    return "yytest";
                case LauncherTestEnvironmentFamily.ExtraSpare:
                    return "itest2";
                default:
                    return "itest";
            }
        }
    }
}
