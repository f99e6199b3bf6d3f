// Stand-in for the smaller Unity engine types: Mathf, Vector2, Vector3, Color, Random,
// SystemInfo (read from this machine), GUIUtility, Input and KeyCode, BoxCollider, Camera,
// the inspector attributes, RuntimeInitializeOnLoadMethod, and URP's camera data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    [Serializable]
    public struct Vector2
    {
        /// <summary>
        /// x and y are internal here, not public as in Unity, so code outside the engine cannot
        /// read them, and JsonUtility's Fields skips them.
        /// </summary>
        internal float x;
        internal float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 one => new Vector2(1, 1);
    }

    [Serializable]
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public static Vector3 one => new Vector3(1, 1, 1);
    }

    [Serializable]
    public struct Color
    {
        /// <summary>
        /// No alpha channel, unlike Unity's Color with its a field; r, g and b are internal rather
        /// than public.
        /// </summary>
        internal float r;
        internal float g;
        internal float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color white => new Color(1, 1, 1);

        public static Color black => new Color(0, 0, 0);
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();

        // max is exclusive.
        public static int Range(int min, int max)
        {
            lock (rng)
            {
                return max > min ? rng.Next(min, max) : min;
            }
        }
    }

    // Read from this machine; there is no graphics device.
    public static class SystemInfo
    {
        private static string Read(string path) => File.Exists(path) ? File.ReadAllText(path).Trim('\0', ' ', '\n') : null;

        // The value of the first "key: value" line of a text file with one of the keys.
        private static string Field(string file, string separator, params string[] keys)
        {
            string[] lines = (Read(file) ?? "").Split('\n');
            return keys.SelectMany(k => lines.Where(l => l.StartsWith(k) && l.Substring(k.Length).TrimStart().StartsWith(separator)))
                .Select(l => l.Substring(l.IndexOf(separator) + 1).Trim().Trim('"')).FirstOrDefault();
        }

        public static string operatingSystem => (Field("/etc/os-release", "=", "PRETTY_NAME") ?? Environment.OSVersion.VersionString)
            + " (kernel " + Read("/proc/sys/kernel/osrelease") + ", " + RuntimeInformation.OSArchitecture + ")";

        public static string processorType => Field("/proc/cpuinfo", ":", "model name", "Model", "Hardware") ?? RuntimeInformation.ProcessArchitecture + " CPU";

        public static int processorCount => Environment.ProcessorCount;

        // MB, from MemTotal (kB).
        public static int systemMemorySize => (int)(long.Parse(Field("/proc/meminfo", ":", "MemTotal")?.Split(' ')[0] ?? "0") / 1024);

        public static string deviceName => Environment.MachineName;

        public static string deviceModel => Read("/sys/class/dmi/id/product_name") ?? Read("/proc/device-tree/model") ?? "unknown";

        // SHA-1 of the machine id, stable across runs.
        public static string deviceUniqueIdentifier
        {
            get
            {
                string id = Read("/etc/machine-id") ?? Environment.MachineName;
                using (var sha = SHA1.Create())
                {
                    return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(id)).Select(b => b.ToString("x2")));
                }
            }
        }

        /// <summary>
        /// Fixed text where Unity names the graphics card; the version gives "none" and the memory
        /// 0.
        /// </summary>
        public static string graphicsDeviceName => "无图形设备 (stand-in)";

        public static string graphicsDeviceVersion => "none";

        public static int graphicsMemorySize => 0;
    }

    public static class GUIUtility
    {
        private static string buffer = "";

        // Kept in the process; printed when set, since there is no system clipboard here.
        public static string systemCopyBuffer
        {
            get { return buffer; }
            set
            {
                buffer = value ?? "";
                Console.WriteLine("[剪贴板] " + buffer);
            }
        }
    }

    public enum KeyCode
    {
        None,
        Escape,
        F10,
        F11,
        RightShift,
        LeftShift,
        RightControl,
        LeftControl,
        RightAlt,
        LeftAlt,
        RightCommand,
        LeftCommand,
        LeftWindows,
        RightWindows
    }

    // Keys are pressed on the frame thread, between frames (Host.PressKeys from the player's
    // per-frame callback), so no lock is needed.
    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>
        /// Same test as GetKey: true for a key pressed in this frame, where Unity's GetKeyDown is
        /// true only on the frame a key goes down and GetKey while it is held.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static bool GetKey(KeyCode key) => down.Contains(key);

        internal static void Press(KeyCode[] keys) => down.UnionWith(keys);

        // Called when a frame ends and on reset.
        internal static void Clear() => down.Clear();
    }

    public class BoxCollider : Component
    {
        public Vector3 size = Vector3.one;
        public bool isTrigger;
        public bool enabled = true;
    }

    public class Camera : Behaviour
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    internal class SerializeField : Attribute
    {
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad)
        {
        }

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;

        internal RuntimeInitializeLoadType loadType { get; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public List<Camera> cameraStack = new List<Camera>();
    }
}
