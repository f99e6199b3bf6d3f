/*
 * Stores string and integer settings under a per-user registry key, falling back to a line-based
 * file when registry access throws. Reads try the registry first and then the file. Writes go to
 * the file only if the registry write throws, so the two stores can hold different values for one
 * key. Each file line is key:value, encoded as UTF-8, XORed byte by byte with a repeating key and
 * then Base64-encoded. GetInt also consults Unity PlayerPrefs when its result equals the default.
 */
using System;
using System.IO;
using System.Text;
using RalroNor;
using Microsoft.Win32;

/// <summary>
/// 一些能在卸载游戏后仍然存在的数据，存在reg里。
/// </summary>
public class MyPlayerPrefs
{
    private const string RegistryPath = @"Software\世熠网络科技（上海）有限公司\猎鱼达人3D";

    /// <summary>
    /// Opens the key read-only and never creates it; a missing key, a missing value or any
    /// exception falls through to the file lookup.
    /// </summary>
    internal static string GetExistingString(string key, string defaultValue)
    {
        try
        {
            using var regKey = Registry.CurrentUser.OpenSubKey(RegistryPath);
            var existingValue = regKey?.GetValue(key);
            if (existingValue != null)
            {
                return existingValue.ToString();
            }
        }
        catch (Exception)
        {
        }

        return GetStringFile(key, defaultValue);
    }

    private static RegistryKey GetRegistryKey()
    {
        // 尝试打开注册表项（可写权限）
        RegistryKey k = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
        // OpenSubKey returns null when the key does not exist, so the key is created here; the
        // caller must close the returned key.
        if (k is null)
            k = Registry.CurrentUser.CreateSubKey(RegistryPath); // 不存在则创建
        return k;
    }

    public static string GetString(string key, string defaultValue)
    {
        string ret = defaultValue;
        try
        {
            // A missing value makes GetValue return null, so ToString throws and the catch reads
            // the file instead. The same path applies when the registry cannot be opened.
            RegistryKey k = GetRegistryKey();
            object value = k.GetValue(key);
            k.Close();
            ret = value.ToString();
        }
        catch (Exception)
        {
            ret = GetStringFile(key, defaultValue);
        }

        return ret;
    }

    public static int GetInt(string key, int defaultValue)
    {
        int ret = defaultValue;

        try
        {
            // A stored string that is not an integer, such as "abc", throws FormatException, and
            // the catch then reads the file with integer parsing.
            ret = int.Parse(GetString(key, defaultValue.ToString()));
            // A stored value equal to defaultValue cannot be told apart from a missing one, so
            // Unity PlayerPrefs is consulted in that case.
            if (ret == defaultValue)
            {
                // 注册表失败，返回PlayerPrefs
                ret = UnityEngine.PlayerPrefs.GetInt(key, defaultValue);
            }
        }
        catch (Exception)
        {
            ret = GetIntFile(key, defaultValue);
        }

        return ret;
    }

    public static void SetString(string key, string value)
    {
        try
        {
            RegistryKey k = GetRegistryKey();
            k.SetValue(key, value);
            k.Close();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.Log("Failed to write to the registry:" + key + ":" + value + "  " + e.Message);
            // Only a registry write that throws reaches the file; a successful registry write
            // leaves any older file entry in place.
            SetStringFile(key, value);
        }
    }

    public static void SetInt(string key, int value)
    {
        try
        {
            RegistryKey k = GetRegistryKey();
            // Passing an int writes a DWORD value. GetString later returns its decimal text, which
            // GetInt parses back.
            k.SetValue(key, value);
            k.Close();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.Log("Failed to write to the registry:" + key + ":" + value + "  " + e.Message);
            SetIntFile(key, value);
        }
    }

    // ─── 打码（XOR 混淆，等同 PlayerPrefs 内部损坏即丢失） ───

    private static readonly byte[] ObfKey = Encoding.UTF8.GetBytes("OBFUSCATION_KEY_PLACEHOLDER");

    /// <summary>
    /// XORs byte i with key byte i % key length, then Base64-encodes the result; applying the same
    /// XOR in the reverse step restores the bytes. Returns the input unchanged if encoding throws,
    /// for example on null.
    /// </summary>
    private static string Obfuscate(string plain)
    {
        try
        {
            var data = Encoding.UTF8.GetBytes(plain);
            for (int i = 0; i < data.Length; i++)
                data[i] ^= ObfKey[i % ObfKey.Length];
            return Convert.ToBase64String(data);
        }
        catch { return plain; }
    }

    /// <summary>
    /// Input that is not valid Base64 is returned as is, so a plain key:value line in the file is
    /// still read correctly.
    /// </summary>
    private static string Deobfuscate(string obf)
    {
        try
        {
            var data = Convert.FromBase64String(obf);
            for (int i = 0; i < data.Length; i++)
                data[i] ^= ObfKey[i % ObfKey.Length];
            return Encoding.UTF8.GetString(data);
        }
        catch { return obf; }
    }

        private static string GetStringFile(string key, string defaultValue)
    {
        string ret = defaultValue;
        try
        {
            string playerPrefsFile = Global.g_PlayerPrefsFolderPath + @"/" + Global.g_PlayerPrefsFilePath;
            if (File.Exists(playerPrefsFile))
            {
                string[] lines = File.ReadAllLines(playerPrefsFile);
                foreach (var l in lines)
                {
                    string plain = Deobfuscate(l);
                    string[] s = plain.Split(new char[] { ':' }, 2);
                    // The first line with a matching key wins.
                    if (s.Length == 2 && s[0] == key)
                    {
                        ret = s[1];
                        break;
                    }
                }
            }
        }
        catch(Exception ex)
        {
            UnityEngine.Debug.Log("Failed to read from the file: " + ex.Message);
        }
        return ret;
    }

    private static int GetIntFile(string key, int defaultValue)
    {
        int ret = defaultValue;
        try
        {
            string playerPrefsFile = Global.g_PlayerPrefsFolderPath + @"/" + Global.g_PlayerPrefsFilePath;
            if (File.Exists(playerPrefsFile))
            {
                string[] lines = File.ReadAllLines(playerPrefsFile);
                foreach (var l in lines)
                {
                    string plain = Deobfuscate(l);
                    string[] s = plain.Split(new char[] { ':' }, 2);
                    if (s.Length == 2 && s[0] == key)
                    {
                        // A matching line whose value is not an integer is skipped and the search
                        // goes on; if no matching line parses, the default is returned.
                        if (int.TryParse(s[1], out int value))
                        {
                            return value;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.Log("Failed to read from the file: " + ex.Message);
        }
        return ret;
    }

    /// <summary>
    /// Rewrites the whole file, replacing the first line whose key matches or appending a new line.
    /// Any later duplicates of the key stay untouched.
    /// </summary>
    private static void SetStringFile(string key, string value)
    {
        try
        {
            // 定义文件路径
            string folderPath = RalroNor.Global.g_PlayerPrefsFolderPath;
            string filePath = Path.Combine(folderPath, RalroNor.Global.g_PlayerPrefsFilePath);

            // 如果文件夹不存在，创建它
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // 文件不存在时直接写入新行
            if (!File.Exists(filePath))
            {
                // When the file is absent, the new file holds just this one encoded line.
                using (StreamWriter writer = new StreamWriter(filePath, false)) // false 表示覆盖模式
                {
                    writer.WriteLine(Obfuscate($"{key}:{value}"));
                }
                return;
            }

            // 读取文件的所有行
            string[] lines = File.ReadAllLines(filePath);

            // 遍历文件的每一行
            bool keyFound = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = Deobfuscate(lines[i]).Split(new[] { ':' }, 2);
                if (parts.Length == 2 && parts[0] == key)
                {
                    // 找到匹配的键，替换值
                    lines[i] = Obfuscate($"{key}:{value}");
                    keyFound = true;
                    break;
                }
            }

            // 如果键不存在，则添加新行
            if (!keyFound)
            {
                Array.Resize(ref lines, lines.Length + 1);
                lines[lines.Length - 1] = Obfuscate($"{key}:{value}");
            }

            // 将修改后的内容写回文件
            File.WriteAllLines(filePath, lines);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.Log("Failed to write to the file:" + key + ":" + value + "  " + e.Message);
        }
    }

    /// <summary>
    /// Same read-modify-write as SetStringFile, storing the integer's decimal text so GetIntFile
    /// can parse it back.
    /// </summary>
    private static void SetIntFile(string key, int value)
    {
        try
        {
            // 定义文件路径
            string folderPath = RalroNor.Global.g_PlayerPrefsFolderPath;
            string filePath = Path.Combine(folderPath, RalroNor.Global.g_PlayerPrefsFilePath);

            // 如果文件夹不存在，创建它
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // 文件不存在时直接写入新行
            if (!File.Exists(filePath))
            {
                using (StreamWriter writer = new StreamWriter(filePath, false)) // false 表示覆盖模式
                {
                    writer.WriteLine(Obfuscate($"{key}:{value}"));
                }
                return;
            }

            // 读取文件的所有行
            string[] lines = File.ReadAllLines(filePath);

            // 遍历文件的每一行
            bool keyFound = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = Deobfuscate(lines[i]).Split(new[] { ':' }, 2);
                if (parts.Length == 2 && parts[0] == key)
                {
                    // 找到匹配的键，替换值
                    lines[i] = Obfuscate($"{key}:{value}");
                    keyFound = true;
                    break;
                }
            }

            // 如果键不存在，则添加新行
            if (!keyFound)
            {
                Array.Resize(ref lines, lines.Length + 1);
                lines[lines.Length - 1] = Obfuscate($"{key}:{value}");
            }

            // 将修改后的内容写回文件
            File.WriteAllLines(filePath, lines);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.Log("Failed to write to the file:" + key + ":" + value + "  " + e.Message);
        }
    }

}
