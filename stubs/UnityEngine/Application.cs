// Stand-in for the Unity engine's Application, Time, Debug (console and Player.log),
// PlayerPrefs (a file under persistentDataPath), Resources.Load, TextAsset, AudioClip and
// AudioSource.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Application
    {
        public static string companyName { get; internal set; } = "DefaultCompany";
        public static string productName { get; internal set; } = "Launcher";

        /// <summary>
        /// Unity gives its engine version here; this stub gives a fixed text with the runtime's
        /// version.
        /// </summary>
        public static string unityVersion => "stand-in (Mono " + Environment.Version + ")";

        /// <summary>
        /// Always true, unlike Unity, which reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;

        // ~/.config/unity3d/<companyName>/<productName>, created when first asked for.
        public static string persistentDataPath
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string path = Path.Combine(home, ".config", "unity3d", companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Does not close the process as Unity does; it prints and sets the player loop's quit
        /// flag.
        /// </summary>
        public static void Quit()
        {
            Console.WriteLine("[Application] 退出");
            PlayerLoop.QuitRequested = true;
        }

        /// <summary>
        /// Only prints the address, where Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[Application] 打开网址: " + url);
    }

    public static class Time
    {
        private static readonly DateTime started = Process.GetCurrentProcess().StartTime;

        public static float realtimeSinceStartup => (float)(DateTime.Now - started).TotalSeconds;

        internal static float time { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;
        internal static int frameCount { get; private set; }

        internal static void NextFrame()
        {
            float now = realtimeSinceStartup;
            if (frameCount > 0)
            {
                // Real seconds between frames, unscaled: unlike Unity there is no timeScale or
                // maximumDeltaTime, and the first frame keeps 1/60.
                deltaTime = now - time;
            }
            time = now;
            frameCount++;
        }
    }

    public static class Debug
    {
        private static readonly object gate = new object();
        private static string rotatedFor;

        public static void Log(object message) => Write("", message);

        public static void LogWarning(object message) => Write("[Warning] ", message);

        public static void LogError(object message) => Write("[Error] ", message);

        // Prints the line and appends it to Player.log; the first line of a run moves the
        // previous run's log to Player-prev.log.
        private static void Write(string level, object message)
        {
            string line = level + (message == null ? "Null" : message.ToString());
            lock (gate)
            {
                Console.WriteLine(line);
                try
                {
                    string dir = Application.persistentDataPath;
                    string log = Path.Combine(dir, "Player.log");
                    if (rotatedFor != log)
                    {
                        rotatedFor = log;
                        if (File.Exists(log))
                        {
                            string prev = Path.Combine(dir, "Player-prev.log");
                            File.Delete(prev);
                            File.Move(log, prev);
                        }
                    }
                    File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss.fff ") + line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (IOException)
                {
                }
            }
        }
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, int> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        // One "key<TAB>value" a line.
        private static Dictionary<string, int> Values()
        {
            string path = FilePath;
            if (values == null || loadedFrom != path)
            {
                values = new Dictionary<string, int>();
                loadedFrom = path;
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path, new UTF8Encoding(false)))
                    {
                        int tab = line.LastIndexOf('\t');
                        if (tab > 0 && int.TryParse(line.Substring(tab + 1), out int v))
                        {
                            values[line.Substring(0, tab)] = v;
                        }
                    }
                }
            }
            return values;
        }

        public static int GetInt(string key, int defaultValue) => Values().TryGetValue(key, out int v) ? v : defaultValue;

        public static void SetInt(string key, int value)
        {
            Dictionary<string, int> all = Values();
            all[key] = value;
            var sb = new StringBuilder();
            foreach (var pair in all)
            {
                sb.Append(pair.Key.Replace('\t', ' ').Replace('\n', ' ')).Append('\t').Append(pair.Value).Append('\n');
            }
            // The whole file is rewritten on every SetInt, while Unity writes prefs to disk on
            // Save or on quit.
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public static class Resources
    {
        // Reads <player folder>/Resources/<path> with the extension the asset type uses.
        public static T Load<T>(string path) where T : Object
        {
            string basePath = Path.Combine(StandIn.Host.PlayerFolder, "Resources", path);
            if (typeof(T) == typeof(TextAsset))
            {
                foreach (string ext in new[] { ".json", ".txt" })
                {
                    if (File.Exists(basePath + ext))
                    {
                        return new TextAsset(File.ReadAllText(basePath + ext, new UTF8Encoding(false))) { name = Path.GetFileName(path) } as T;
                    }
                }
            }
            else if (typeof(T) == typeof(AudioClip))
            {
                foreach (string ext in new[] { ".wav", ".ogg" })
                {
                    if (File.Exists(basePath + ext))
                    {
                        return new AudioClip(basePath + ext) { name = Path.GetFileName(path) } as T;
                    }
                }
            }
            return null;
        }
    }

    public class TextAsset : Object
    {
        internal TextAsset(string text) => this.text = text;

        public string text { get; }
    }

    public class AudioClip : Object
    {
        internal readonly string FilePath;
        internal readonly long Bytes;

        internal AudioClip(string filePath)
        {
            FilePath = filePath;
            Bytes = new FileInfo(filePath).Length;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }

        // No sound device: prints what would play.
        public void Play()
        {
            if (clip != null)
            {
                Console.WriteLine("[AudioSource] 播放 " + clip.name + " (" + clip.FilePath + ", " + clip.Bytes + " 字节)" + (loop ? " 循环" : ""));
            }
        }
    }
}
