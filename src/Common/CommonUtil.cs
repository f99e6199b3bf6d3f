/*
 * Gives each component type one lazily created, scene-surviving instance, and turns MD5 hashes of
 * text, byte arrays or files into hex strings through one shared formatter.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Common.Util
{
    /// <summary>
    /// One live component of type T, made on its own GameObject (kept across scenes) the first
    /// time it is asked for.
    /// </summary>
    public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        /// <summary>
        /// The field is static in a generic class, so every T has its own instance.
        /// </summary>
        private static T instance;

        public static T GetInstance()
        {
            // Unity's == also treats a destroyed component as null, so after the object is
            // destroyed the next call makes a new one.
            if (instance == null)
            {
                var go = new GameObject(typeof(T).Name);
                DontDestroyOnLoad(go);
                instance = go.AddComponent<T>();
            }
            return instance;
        }

        /// <summary>
        /// Reports whether an instance exists without creating one.
        /// </summary>
        public static bool CheckInstance()
        {
            return instance != null;
        }
    }

    public static class MD5Util
    {
        /// <summary>
        /// MD5 of the UTF-8 text as lower-case hex.
        /// </summary>
        public static string GetMD5String(string text)
        {
            // Always lower-case; GetMd5String lets the caller choose the case.
            return GetMd5String(Encoding.UTF8.GetBytes(text), true);
        }

        public static string GetFileMd5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return ToHex(md5.ComputeHash(stream), true);
            }
        }

        public static string GetMd5String(byte[] data, bool downcase)
        {
            using (var md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(data), downcase);
            }
        }

        private static string ToHex(byte[] hash, bool downcase)
        {
            var builder = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                // x2 or X2 gives two digits per byte, so byte 10 becomes 0a and a 16-byte MD5
                // becomes 32 characters.
                builder.Append(b.ToString(downcase ? "x2" : "X2"));
            }
            return builder.ToString();
        }
    }
}
