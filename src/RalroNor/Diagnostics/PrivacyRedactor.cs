/*
 * Masks personal and secret-looking data in diagnostic text. Redact first rewrites known profile
 * folders and the Windows user and machine names. It then runs a fixed series of regular
 * expressions for URL credentials, 11-digit mobile-style numbers, LaunchToClient values, sensitive
 * query parameters and key=value or key: value pairs. Each of these keeps the key and replaces
 * only the value.
 */
using System;
using System.Text.RegularExpressions;

namespace RalroNor.Diagnostics
{
    public static class PrivacyRedactor
    {
        /// <summary>
        /// Matches 11 digits starting with 1 and then 3–9, not touching other digits. "tel
        /// 13912345678" becomes "tel &lt;PHONE&gt;", but a 12-digit run is left alone.
        /// </summary>
        private static readonly Regex PhoneRegex = new Regex(
            @"(?<!\d)1[3-9]\d{9}(?!\d)", RegexOptions.Compiled);

        private static readonly Regex KeyValueRegex = new Regex(
            @"(?i)(\b(?:token|openId|openKey|password|pwd|session|ticket|credential|secret|phone|mobile)\b[""']?\s*[:=]\s*[""']?)([^&\s,;""']+)",
            RegexOptions.Compiled);

        private static readonly Regex UrlSensitiveRegex = new Regex(
            @"(?i)([?&](?:token|openId|openKey|password|pwd|session|ticket|credential|secret|phone|mobile)=)([^&#\s]+)",
            RegexOptions.Compiled);

        private static readonly Regex LaunchToClientRegex = new Regex(
            @"(?i)(LaunchToClient\s*={1,2}\s*)([^&\s,;]+)", RegexOptions.Compiled);

        private static readonly Regex UrlCredentialsRegex = new Regex(
            @"(?i)(https?://)[^/\s@]+@", RegexOptions.Compiled);

        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Paths go first, so a whole profile folder collapses to %USERPROFILE% before the bare
            // user name inside it is replaced. In the reverse order the folder would no longer
            // match literally.
            string redacted = RedactPath(text);
            redacted = UrlCredentialsRegex.Replace(redacted, "$1<redacted>@");
            redacted = ReplaceLiteral(redacted, Environment.UserName, "<WINDOWS_USER>");
            redacted = ReplaceLiteral(redacted, Environment.MachineName, "<COMPUTER_NAME>");
            redacted = PhoneRegex.Replace(redacted, "<PHONE>");
            redacted = LaunchToClientRegex.Replace(redacted, "$1<redacted>");
            // Query parameters are handled before the looser key/value pattern, so
            // "?token=abc&x=1" becomes "?token=<redacted>&x=1".
            redacted = UrlSensitiveRegex.Replace(redacted, "$1<redacted>");
            redacted = KeyValueRegex.Replace(redacted, "$1<redacted>");
            return redacted;
        }

        public static string RedactPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            string redacted = path;
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            redacted = ReplaceLiteral(redacted, userProfile, "%USERPROFILE%");
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            redacted = ReplaceLiteral(redacted, localAppData, "%LOCALAPPDATA%");
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            redacted = ReplaceLiteral(redacted, appData, "%APPDATA%");
            redacted = ReplaceLiteral(redacted, Environment.UserName,
                "<WINDOWS_USER>");
            redacted = ReplaceLiteral(redacted, Environment.MachineName,
                "<COMPUTER_NAME>");
            return redacted;
        }

        private static string ReplaceLiteral(
            string text, string target, string replacement)
        {
            // An empty target is skipped because an empty pattern would match at every position
            // and insert the replacement between every character.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(target))
                return text;
            // The target is escaped so backslashes and dots in paths match literally. Matching
            // ignores case.
            return Regex.Replace(
                text, Regex.Escape(target), replacement,
                RegexOptions.IgnoreCase);
        }
    }
}
