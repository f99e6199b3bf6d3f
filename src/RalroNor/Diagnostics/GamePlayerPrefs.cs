/*
 * Looks up the last signed-in user ID that the game left under a fixed key in the current user's
 * registry area, for use as a diagnostic tag. TryGetLastUserId tries the 64-bit registry view
 * first and falls back to the 32-bit view. Each attempt scans the value names under the key and
 * returns the first positive DWORD whose name matches. Any registry error yields false, with the
 * ID left at 0.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace RalroNor.Diagnostics
{
    internal static class GamePlayerPrefs
    {
        private const string RegistryPath =
            "Software\\世熠网络科技（上海）有限公司\\猎鱼达人3D";
        private const string LastUserIdKey = "BY_Test_User_ID";

        /// <summary>
        /// The 32-bit view is read only when the 64-bit one yields nothing. Both calls write the
        /// same out parameter, so a failed first attempt leaves no stale value.
        /// </summary>
        internal static bool TryGetLastUserId(out int userId)
        {
            return TryRead(RegistryView.Registry64, out userId) ||
                TryRead(RegistryView.Registry32, out userId);
        }

        private static bool TryRead(RegistryView view, out int userId)
        {
            userId = 0;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.CurrentUser, view))
                using (RegistryKey key = baseKey.OpenSubKey(RegistryPath, false))
                {
                    if (key == null) return false;
                    foreach (string name in key.GetValueNames())
                    {
                        uint hashedSuffix;
                        // A name qualifies if it equals the key, ignoring case, or is the key plus
                        // "_h" followed only by digits. For "BY_Test_User_ID_h12345" the text
                        // after the 17 prefix characters is "12345", which parses.
                        // "BY_Test_User_ID_h-5" fails because NumberStyles.None allows no sign.
                        bool candidate = string.Equals(
                            name, LastUserIdKey,
                            StringComparison.OrdinalIgnoreCase) ||
                            (name.StartsWith(
                                "BY_Test_User_ID_h",
                                StringComparison.OrdinalIgnoreCase) &&
                            uint.TryParse(
                                name.Substring(LastUserIdKey.Length + 2),
                                NumberStyles.None,
                                CultureInfo.InvariantCulture,
                                out hashedSuffix));
                        if (candidate && key.GetValueKind(name) ==
                            RegistryValueKind.DWord)
                        {
                            object value = key.GetValue(name);
                            // Only positive values count. Zero or negative DWORDs are skipped and
                            // the scan moves on to the next name.
                            if (value is int && (int)value > 0)
                            {
                                userId = (int)value;
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Optional diagnostic tag only; never expose raw values.
            }
            return false;
        }
    }
}
