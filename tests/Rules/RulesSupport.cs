/*
 * Holds shared test plumbing: a base fixture that isolates each test in a temporary HOME, and
 * reflection helpers for reaching non-public members of the launcher assembly. It also offers a
 * way to force the release-line settings to load again, a driver that runs Unity-style coroutines
 * synchronously, and a loopback HTTP server that returns canned responses. Tests combine these,
 * for instance by reloading line settings in a constructor once the temporary HOME is in place,
 * then driving the coroutines the code under test returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Tests.Rules
{
    // Each test runs with HOME, and so persistentDataPath, in a fresh temporary folder.
    public abstract class TempHomeTest : IDisposable
    {
        private readonly string previousHome = Environment.GetEnvironmentVariable("HOME");
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "rules_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// HOME is switched only after the folder exists. Dispose restores the previous value,
        /// which may be null, and deletes the folder with everything the test wrote into it.
        /// </summary>
        protected TempHomeTest()
        {
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("HOME", Temp);
        }

        protected string PlayerLog => File.ReadAllText(Path.Combine(Application.persistentDataPath, "Player.log"));

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", previousHome);
            Directory.Delete(Temp, true);
        }
    }

    public static class Rx
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Looks the name up in the assembly that defines RalroNor.Global and throws if the type is
        /// absent, so a renamed type fails the test at once instead of yielding null.
        /// </summary>
        public static Type Type(string name) => typeof(RalroNor.Global).Assembly.GetType(name, true);

        // Calls a static method; out parameters come back in args.
        public static object Call(Type type, string method, params object[] args)
        {
            // Unwrapping TargetInvocationException lets Assert.Throws see the exception the called
            // method raised rather than the reflection wrapper.
            try
            {
                return type.GetMethod(method, All).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public static object Get(object target, string member)
        {
            // A Type argument means a static member, read with a null instance; any other object
            // is read as an instance. Fields are tried before properties.
            Type type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            FieldInfo field = type.GetField(member, All);
            return field != null ? field.GetValue(instance) : type.GetProperty(member, All).GetValue(instance);
        }

        public static void SetStatic(Type type, string field, object value) => type.GetField(field, All).SetValue(null, value);
    }

    // Makes LauncherTestReleaseLineSettings load again, from a player folder's Resources.
    public static class LineSettings
    {
        /// <summary>
        /// Clearing loadAttempted and configurationValid, and restoring the cached max line and an
        /// empty environment list, makes the next access reload from playerFolder's Resources.
        /// Without this, state from an earlier test would be reused.
        /// </summary>
        public static void Reload(string playerFolder)
        {
            Type type = typeof(RalroNor.LauncherTestReleaseLineSettings);
            UnityEngine.StandIn.Host.PlayerFolder = playerFolder;
            Rx.SetStatic(type, "loadAttempted", false);
            Rx.SetStatic(type, "configurationValid", false);
            Rx.SetStatic(type, "cachedMaxLine", 9);
            Rx.SetStatic(type, "cachedEnvironments", new RalroNor.LauncherTestInterfaceEnvironment[0]);
        }

        public static void Shipped() => Reload(AppDomain.CurrentDomain.BaseDirectory);
    }

    public static class Frames
    {
        // Runs a coroutine to its end: nested enumerators inline, operations until done.
        public static void Drive(IEnumerator routine)
        {
            // Nested enumerators are pushed and run to completion before their parent resumes. The
            // whole run is capped at 30 seconds; on timeout the stack is not empty and the final
            // assertion fails.
            var stack = new Stack<IEnumerator>(new[] { routine });
            var clock = Stopwatch.StartNew();
            while (stack.Count > 0 && clock.ElapsedMilliseconds < 30000)
            {
                if (!stack.Peek().MoveNext())
                {
                    stack.Pop();
                }
                else if (stack.Peek().Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
                else if (stack.Peek().Current is AsyncOperation operation)
                {
                    // Waits up to 20 seconds for the operation. Any other yielded value is treated
                    // as one frame and costs a millisecond of sleep.
                    SpinWait.SpinUntil(() => operation.isDone, 20000);
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
            Xunit.Assert.Empty(stack);
        }
    }

    // A local HTTP server answering each request with the raw response the handler builds.
    public sealed class TinyServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port; Url reads the port actually bound.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Requests = new List<string>();

        public TinyServer(Func<byte[]> handler)
        {
            listener.Start();
            new Thread(() => Serve(handler)) { IsBackground = true }.Start();
        }

        public string Url => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        public static byte[] Response(string status, byte[] body, string header = null)
        {
            // Content-Length and Connection: close tell the client where the body ends. The extra
            // header, when given, must be a single line without its own line ending.
            string head = "HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n"
                + (header == null ? "" : header + "\r\n") + "\r\n";
            var bytes = new MemoryStream();
            // head.Length counts characters, which equals the byte count here because ASCII
            // encodes one byte per character.
            bytes.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
            bytes.Write(body, 0, body.Length);
            return bytes.ToArray();
        }

        private void Serve(Func<byte[]> handler)
        {
            // Any exception ends the serving thread silently. Dispose stopping the listener makes
            // the pending accept throw, and that is how the loop ends.
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        // Only the request line and headers are read, byte by byte up to the blank
                        // line, so request bodies are never consumed. A closed connection stops
                        // the read early.
                        var head = new StringBuilder();
                        int b;
                        while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
                        {
                            head.Append((char)b);
                        }
                        lock (Requests)
                        {
                            Requests.Add(head.ToString());
                        }
                        // The handler takes no arguments and is called once per connection; each
                        // connection gets one answer and is then closed.
                        byte[] answer = handler();
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose() => listener.Stop();
    }
}
