// Stand-in for the Unity player loop: the scene's root objects, the lifecycle messages found
// by name (Awake, Start, Update, OnDestroy, OnApplicationQuit), Invoke, deferred Destroy,
// [RuntimeInitializeOnLoadMethod] and one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives the imitation lifecycle from static state: a list of root objects walked to reach
    /// every live object, a queue of objects to destroy, pending Invoke calls and a cache of
    /// methods found by name. LoadScene runs the initializers once and builds the scene with Awake
    /// held back, then wakes every active root. Each Step starts newly awoken behaviours, updates
    /// the running ones, fires due invokes, ticks coroutines, flushes destruction and handles a
    /// requested quit. Reset clears it all between uses.
    /// </summary>
    internal static class PlayerLoop
    {
        private class PendingInvoke
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Due;
        }

        private static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<GameObject> destroyQueue = new List<GameObject>();
        private static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        private static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        internal static bool Loading;
        internal static bool QuitRequested;
        private static bool quitDone;
        private static bool initDone;

        internal static void AddRoot(GameObject go) => roots.Add(go);

        internal static void RemoveRoot(GameObject go) => roots.Remove(go);

        // Every live object, in hierarchy order (roots in creation order, then children).
        internal static List<GameObject> AllObjects()
        {
            var list = new List<GameObject>();
            foreach (GameObject root in roots.ToArray())
            {
                Walk(root.transform, list);
            }
            return list;
        }

        private static void Walk(Transform t, List<GameObject> list)
        {
            if (t.m_Destroyed)
            {
                return;
            }
            list.Add(t.gameObject);
            foreach (Transform child in t.m_Children)
            {
                Walk(child, list);
            }
        }

        internal static string PathOf(GameObject go)
        {
            string path = go.name;
            for (Transform p = go.transform.m_Parent; p != null; p = p.m_Parent)
            {
                path = p.name + "/" + path;
            }
            return path;
        }

        private static List<MonoBehaviour> Behaviours() => AllObjects().SelectMany(go => go.m_Components.OfType<MonoBehaviour>()).ToList();

        // Looks a parameterless instance method up by name, private ones of base classes too.
        internal static MethodInfo FindMethod(Type type, string name)
        {
            string key = type.AssemblyQualifiedName + ":" + name;
            if (!methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                methods[key] = m;
            }
            return m;
        }

        internal static object Send(MonoBehaviour target, string message)
        {
            MethodInfo m = FindMethod(target.GetType(), message);
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
            return null;
        }

        internal static void Awake(Component c)
        {
            if (Loading || !(c is MonoBehaviour mb) || mb.m_Awoken || mb.m_Destroyed)
            {
                return;
            }
            mb.m_Awoken = true;
            Send(mb, "Awake");
        }

        // Sends Awake to the components of the now active objects of a subtree.
        internal static void Activate(GameObject go)
        {
            if (Loading || !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    return;
                }
                Awake(c);
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                Activate(child.gameObject);
            }
        }

        internal static void StopInactiveCoroutines() => Coroutines.StopWhere(mb => !mb.gameObject.activeInHierarchy);

        internal static void QueueDestroy(GameObject obj)
        {
            if (!destroyQueue.Contains(obj))
            {
                destroyQueue.Add(obj);
            }
        }

        internal static void FlushDestroy()
        {
            while (destroyQueue.Count > 0)
            {
                GameObject obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        /// <summary>
        /// Unity sends OnDisable to the enabled behaviours of active objects before OnDestroy; here
        /// only OnDestroy is sent.
        /// </summary>
        private static void DestroyNow(GameObject go)
        {
            if (go.m_Destroyed)
            {
                return;
            }
            var all = new List<GameObject>();
            Walk(go.transform, all);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    DestroyComponent(c);
                }
                g.m_Destroyed = true;
            }
            go.transform.Detach();
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
            {
                Send(mb, "OnDestroy");
            }
            c.m_Destroyed = true;
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float seconds)
        {
            invokes.Add(new PendingInvoke { Owner = owner, Method = method, Due = Time.realtimeSinceStartup + seconds });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method) => invokes.RemoveAll(i => i.Owner == owner && i.Method == method);

        private static void RunInvokes()
        {
            foreach (PendingInvoke i in invokes.Where(i => i.Due <= Time.time).ToList())
            {
                if (!invokes.Remove(i) || Object.IsNull(i.Owner))
                {
                    continue;
                }
                Send(i.Owner, i.Method);
            }
        }

        // Runs the static [RuntimeInitializeOnLoadMethod] methods of the assemblies that use the
        // stand-ins, loading the references of the scene's and the program's assemblies first.
        private static void RunInitializers(RuntimeInitializeLoadType when, Assembly start)
        {
            foreach (AssemblyName r in new[] { start, Assembly.GetEntryAssembly() }.Where(a => a != null).SelectMany(a => a.GetReferencedAssemblies()))
            {
                try
                {
                    Assembly.Load(r);
                }
                catch (Exception)
                {
                }
            }
            string stubs = typeof(PlayerLoop).Assembly.GetName().Name;
            var found = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == stubs))
                .OrderBy(a => a.GetName().Name, StringComparer.Ordinal)
                .SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        return e.Types.Where(t => t != null).ToArray();
                    }
                })
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == when);
            foreach (MethodInfo m in found.ToList())
            {
                try
                {
                    m.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }
            }
        }

        /// <summary>
        /// Only the BeforeSceneLoad and AfterSceneLoad initializers run here. Unity also runs those
        /// marked SubsystemRegistration, AfterAssembliesLoaded and BeforeSplashScreen earlier in
        /// startup.
        /// </summary>
        internal static void LoadScene(Action build)
        {
            Assembly start = build.Method.DeclaringType?.Assembly;
            bool init = !initDone;
            initDone = true;
            if (init)
            {
                RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad, start);
            }
            Loading = true;
            try
            {
                build();
            }
            finally
            {
                Loading = false;
            }
            foreach (GameObject root in roots.ToArray())
            {
                Activate(root);
            }
            if (init)
            {
                RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad, start);
            }
            FlushDestroy();
        }

        /// <summary>
        /// Unity also sends FixedUpdate and LateUpdate each frame; this stub sends only Start and
        /// Update.
        /// </summary>
        internal static bool Step()
        {
            if (quitDone)
            {
                return false;
            }
            Time.NextFrame();
            List<MonoBehaviour> all = Behaviours();
            foreach (MonoBehaviour mb in all)
            {
                if (mb.m_Awoken && !mb.m_Started && Runs(mb))
                {
                    mb.m_Started = true;
                    if (Send(mb, "Start") is IEnumerator routine)
                    {
                        mb.StartCoroutine(routine);
                    }
                }
            }
            foreach (MonoBehaviour mb in all)
            {
                if (mb.m_Started && Runs(mb))
                {
                    Send(mb, "Update");
                }
            }
            RunInvokes();
            Coroutines.Tick();
            FlushDestroy();
            Input.Clear();
            if (QuitRequested)
            {
                Quit();
                return false;
            }
            return true;
        }

        private static bool Runs(MonoBehaviour mb) => !mb.m_Destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        private static void Quit()
        {
            quitDone = true;
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.m_Awoken && !mb.m_Destroyed)
                {
                    Send(mb, "OnApplicationQuit");
                }
            }
            DestroyAll();
        }

        private static void DestroyAll()
        {
            foreach (GameObject root in roots.ToArray())
            {
                DestroyNow(root);
            }
            Coroutines.StopWhere(mb => true);
            invokes.Clear();
        }

        internal static void Reset()
        {
            destroyQueue.Clear();
            DestroyAll();
            roots.Clear();
            QuitRequested = false;
            quitDone = false;
            initDone = false;
            Loading = false;
            Input.Clear();
        }
    }
}
