/*
 * Main picks the scene from --scene (Launcher by default), builds it through Host.LoadScene and
 * then runs Host's frame loop with TakeCommand as the per-frame callback. A background thread
 * reads UTF-8 lines from standard input and posts them to HostConsole, and posts a final null once
 * input ends. Each frame TakeCommand takes at most one posted line, splits it and passes it to
 * Execute. The wait command stops lines from being taken until a time measured on Clock.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

namespace Player
{
    /// <summary>
    /// Launcher.exe [--scene Login] [launcher arguments]: builds the scene, then runs frames while
    /// it takes one console command a frame. The launcher arguments stay on the process command
    /// line, where the launcher reads them.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Clock starts when Program's static fields are initialized and is the only time base for
        /// wait; s_waitUntil is in Clock seconds and starts at 0, so lines are taken at once.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double s_waitUntil;

        public static int Main(string[] args)
        {
            // UTF-8 without a byte-order mark, so the Chinese messages print as UTF-8 and no BOM
            // is emitted first.
            Console.OutputEncoding = new UTF8Encoding(false);
            int sceneIndex = Array.IndexOf(args, "--scene");
            // --scene needs a following value; a trailing --scene with nothing after it falls back
            // to Launcher.
            string scene = sceneIndex >= 0 && sceneIndex + 1 < args.Length ? args[sceneIndex + 1] : "Launcher";
            Action build = scene == "Login" ? LoginScene.Build : scene == "Launcher" ? LauncherScene.Build : (Action)null;
            // Only Login and Launcher map to a builder; for example --scene Lobby prints the list
            // of scenes and the process exits with code 1.
            if (build == null)
            {
                Console.WriteLine("没有这个场景：" + scene + "（可用：Launcher、Login）");
                return 1;
            }

            Host.SetProduct("ExampleCompany", "猎鱼达人3DLauncher");
            // As a background thread the reader does not keep the process alive while it is
            // blocked in ReadLine.
            new Thread(ReadConsole) { IsBackground = true, Name = "console" }.Start();
            Host.LoadScene(build);
            Host.Run(TakeCommand);
            return 0;
        }

        private static void ReadConsole()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                HostConsole.Post(line);
            }
            HostConsole.Post(null);
        }

        private static void TakeCommand()
        {
            // The time check comes first, so during a wait TryTakeCommand is not called at all and
            // no posted line is taken.
            if (Clock.Elapsed.TotalSeconds < s_waitUntil || !HostConsole.TryTakeCommand(out string line))
            {
                return;
            }

            // A limit of 3 keeps everything after the second word as one piece: type Input hello
            // world gives type, Input and hello world. A blank line gives no words and is skipped.
            string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }

            try
            {
                // An exception from any command is printed together with the line instead of
                // ending the frame loop.
                Execute(words[0], words.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("命令出错：" + line + "：" + e.Message);
            }
        }

        private static void Execute(string command, string[] rest)
        {
            switch (command)
            {
                case "show":
                    Console.WriteLine(Host.Show());
                    return;
                case "quit":
                    Application.Quit();
                    return;
                // wait needs exactly one number in invariant format; wait 2.5 sets the pause end
                // to the current Clock time plus 2.5. A negative number leaves the end in the
                // past, so there is no pause, and a malformed one reaches the usage text.
                case "wait" when rest.Length == 1 && double.TryParse(rest[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds):
                    s_waitUntil = Clock.Elapsed.TotalSeconds + seconds;
                    return;
                case "key" when rest.Length == 1:
                    string[] names = rest[0].Split('+');
                    // key LeftControl+S gives LeftControl and S, matched without regard to case;
                    // an unknown name becomes KeyCode.None, and the first such name is reported
                    // without pressing any key. The name None is rejected the same way.
                    KeyCode[] keys = names.Select(k => Enum.TryParse(k, true, out KeyCode key) ? key : KeyCode.None).ToArray();
                    int bad = Array.IndexOf(keys, KeyCode.None);
                    if (bad >= 0)
                    {
                        Console.WriteLine("没有这个按键：" + names[bad]);
                        return;
                    }
                    Host.PressKeys(keys);
                    return;
                case "click" when rest.Length >= 1:
                // The three labels share one body, but each when guard applies only to its own
                // label: hover needs exactly on or off, and any form that fails its guard reaches
                // the usage text.
                case "hover" when rest.Length == 2 && (rest[1] == "on" || rest[1] == "off"):
                case "type" when rest.Length >= 1:
                    GameObject target = Host.Resolve(rest[0]);
                    if (target == null)
                    {
                        Console.WriteLine("找不到对象：" + rest[0]);
                    }
                    else if (command == "type")
                    {
                        // type with no text after the object sends an empty string.
                        Host.Type(target, rest.Length > 1 ? rest[1] : "");
                    }
                    else if (!(command == "click" ? Host.Click(target) : Host.Hover(target, rest[1] == "on")))
                    {
                        // A false result from Host.Click or Host.Hover prints this message naming
                        // the object.
                        Console.WriteLine("对象不响应" + (command == "click" ? "点击：" : "悬停：") + rest[0]);
                    }
                    return;
                default:
                    Console.WriteLine("用法：click <对象> | hover <对象> on|off | key <按键>[+<按键>…] | type <对象> <文字> | show | wait <秒> | quit");
                    return;
            }
        }
    }
}
