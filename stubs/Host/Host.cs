// Stand-in for what the Unity player itself does around the game code: loading a scene built
// in code, running frames, keys, clicks and hovers, the "screen" as text, and the console the
// player reads commands from. Used only by the player (example/) and the tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class Host
    {
        // The folder whose Resources/ Resources.Load reads.
        public static string PlayerFolder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        public static void SetProduct(string company, string product)
        {
            Application.companyName = company;
            Application.productName = product;
        }

        // BeforeSceneLoad methods, build() (AddComponent sends no Awake meanwhile), Awake of the
        // components of active objects in hierarchy order, then AfterSceneLoad methods.
        public static void LoadScene(Action build) => PlayerLoop.LoadScene(build);

        // About 60 frames a second until Application.Quit.
        public static void Run(Action beforeEachFrame)
        {
            var clock = Stopwatch.StartNew();
            long frame = 0;
            while (true)
            {
                beforeEachFrame?.Invoke();
                if (!PlayerLoop.Step())
                {
                    return;
                }
                frame++;
                long wait = frame * 1000 / 60 - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
                else if (wait < -100)
                {
                    frame = clock.ElapsedMilliseconds * 60 / 1000;
                }
            }
        }

        // Destroys everything and clears the quit flag, timers and keys.
        public static void Reset() => PlayerLoop.Reset();

        // The keys are down (GetKeyDown and GetKey) during the next frame only.
        public static void PressKeys(params KeyCode[] keys) => Input.Press(keys);

        // A path from a scene root or from an object named uniquely ("Root/a/b"), or a name
        // unique among active objects.
        public static GameObject Resolve(string pathOrName)
        {
            string[] parts = (pathOrName ?? "").Trim('/').Split(new[] { '/' }, 2);
            List<GameObject> all = PlayerLoop.AllObjects();
            GameObject[] named = all.Where(g => g.name == parts[0] && g.activeInHierarchy).ToArray();
            List<GameObject> starts = all.Where(g => g.transform.parent == null && g.name == parts[0]).ToList();
            if (named.Length == 1)
            {
                starts.Insert(0, named[0]);
            }
            if (parts.Length == 1)
            {
                return starts.FirstOrDefault();
            }
            return starts.Select(g => g.transform.Find(parts[1])).FirstOrDefault(t => t != null)?.gameObject;
        }

        // An exception in a UI handler is logged, as the engine does, and the frame goes on.
        private static void Guard(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            PlayerLoop.FlushDestroy();
        }

        private static bool Clickable(GameObject go)
        {
            if (go == null || !go.activeInHierarchy)
            {
                return false;
            }
            BoxCollider collider = go.GetComponent<BoxCollider>();
            return collider == null || collider.enabled;
        }

        // NGUI's click: the object's toggle flips, then its listener's onClick runs.
        public static bool Click(GameObject go)
        {
            if (!Clickable(go))
            {
                return false;
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is UIToggle toggle)
                {
                    Guard(toggle.OnClick);
                }
                else if (c is UIEventListener listener && listener.onClick != null)
                {
                    Guard(() => listener.onClick(go));
                }
            }
            return true;
        }

        public static bool Hover(GameObject go, bool on)
        {
            if (!Clickable(go))
            {
                return false;
            }
            UIEventListener listener = go.GetComponent<UIEventListener>();
            Guard(() => listener?.onHover?.Invoke(go, on));
            return true;
        }

        // Sets the value of the object's UIInput, which fires its onChange.
        public static void Type(GameObject go, string text)
        {
            UIInput input = go == null ? null : go.GetComponent<UIInput>();
            if (input == null)
            {
                throw new ArgumentException("没有输入框: " + (go == null ? "null" : go.name));
            }
            Guard(() => input.value = text);
        }

        // Each active object holding a label, toggle or input, as "path: text", in hierarchy
        // order; a toggle shows [x] or [ ] and the text of its child label (every toggle the
        // scenes make has one).
        public static string Show()
        {
            var sb = new StringBuilder();
            var shown = new HashSet<UILabel>();
            foreach (GameObject go in PlayerLoop.AllObjects())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                string text = null;
                UIToggle toggle = go.GetComponent<UIToggle>();
                UIInput input = go.GetComponent<UIInput>();
                UILabel label = go.GetComponent<UILabel>();
                if (toggle != null)
                {
                    UILabel child = go.transform.m_Children.Select(t => t.GetComponent<UILabel>()).FirstOrDefault(l => l != null);
                    if (child != null)
                    {
                        shown.Add(child);
                    }
                    text = (toggle.value ? "[x] " : "[ ] ") + (child != null ? child.text : "");
                }
                else if (input != null)
                {
                    text = input.value;
                }
                else if (label != null && !shown.Contains(label))
                {
                    text = label.text;
                }
                if (text != null)
                {
                    sb.Append(PlayerLoop.PathOf(go)).Append(": ").Append(text.Replace("\r\n", "\n").Replace("\n", "\n    ")).Append('\n');
                }
            }
            return sb.ToString();
        }
    }

    public static class HostConsole
    {
        private static readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        // Each line typed on the player's console; null marks the end of input.
        public static void Post(string line)
        {
            if (line == null)
            {
                lines.CompleteAdding();
            }
            else
            {
                lines.Add(line);
            }
        }

        public static bool TryTakeCommand(out string line) => lines.TryTake(out line);

        // Blocks until the next line; null at the end of input.
        public static string ReadLine() => lines.TryTake(out string line, Timeout.Infinite) ? line : null;
    }
}
