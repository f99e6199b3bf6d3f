// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour and Transform, with destroy semantics, Instantiate and the scene hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: a destroyed object compares equal to null, every GameObject
    /// keeps its Transform as component zero and is a scene root until attached, and activation,
    /// Awake and deferred destruction go through PlayerLoop. Instantiate clones the hierarchy,
    /// copies serialized fields with references remapped into the clone, and then wakes the clone
    /// if it is active.
    /// </summary>
    public class Object
    {
        internal string m_Name = "";
        internal bool m_Destroyed;

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value ?? ""; }
        }

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(original, null, map);
            clone.name = original.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Key is Component oc && !(pair.Key is Transform))
                {
                    CopyFields(oc, (Component)pair.Value, map);
                }
            }
            PlayerLoop.Activate(clone);
            return clone;
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name);
            dst.layer = src.layer;
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localScale = src.transform.localScale;
            if (parent != null)
            {
                dst.transform.Attach(parent);
            }
            map[src] = dst;
            map[src.transform] = dst.transform;
            foreach (Component c in src.m_Components)
            {
                if (!(c is Transform))
                {
                    Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                    dst.Add(n);
                    map[c] = n;
                }
            }
            foreach (Transform child in src.transform.m_Children.ToArray())
            {
                CloneTree(child.gameObject, dst.transform, map);
            }
            return dst;
        }

        // Copies the fields Unity would serialize, remapping references to objects of the cloned
        // hierarchy to their clones. The widgets cloned have no array or list fields.
        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in JsonUtility.Fields(src.GetType()))
            {
                object value = f.GetValue(src);
                if (value is Object o && map.TryGetValue(o, out Object clone))
                {
                    value = clone;
                }
                f.SetValue(dst, value);
            }
        }

        // The code destroys whole objects only.
        public static void Destroy(GameObject obj)
        {
            if (!IsNull(obj))
            {
                PlayerLoop.QueueDestroy(obj);
            }
        }

        /// <summary>
        /// The body is empty, so nothing is marked; Unity keeps the target alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in PlayerLoop.AllObjects())
            {
                T found = go.GetComponent<T>();
                if (found != null && (includeInactive || go.activeInHierarchy))
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;

        public GameObject(string name)
        {
            m_Name = name ?? "";
            Add(new Transform());
            PlayerLoop.AddRoot(this);
        }

        public int layer { get; set; }

        public Transform transform => (Transform)m_Components[0];

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                Transform p = transform.m_Parent;
                return m_ActiveSelf && !m_Destroyed && (p == null || p.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// Unity sends OnEnable and OnDisable to the object's enabled behaviours when its activity
        /// changes. This stub sends neither: it only sends Awake on activation and stops coroutines
        /// on deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
            {
                return;
            }
            m_ActiveSelf = value;
            if (value)
            {
                PlayerLoop.Activate(this);
            }
            else
            {
                PlayerLoop.StopInactiveCoroutines();
            }
        }

        internal void Add(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        /// <summary>
        /// Unity also sends OnEnable to a new behaviour on an active object; here only Awake is
        /// sent.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Add(c);
            if (activeInHierarchy)
            {
                PlayerLoop.Awake(c);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed)
                {
                    return t;
                }
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_Components)
            {
                if (c is T t && !c.m_Destroyed)
                {
                    result.Add(t);
                }
            }
            foreach (Transform child in go.transform.m_Children)
            {
                Collect(child.gameObject, includeInactive, result);
            }
        }

        // The first active object with the name, in hierarchy order.
        public static GameObject Find(string name) => PlayerLoop.AllObjects().FirstOrDefault(go => go.name == name && go.activeInHierarchy);
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject.transform;

        public override string name
        {
            get { return m_GameObject.name; }
            set { m_GameObject.name = value; }
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField]
        private bool m_Enabled = true;

        /// <summary>
        /// Unlike Unity, setting the flag sends no OnEnable or OnDisable here; it only decides
        /// whether PlayerLoop runs Start and Update.
        /// </summary>
        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);

        public void Invoke(string methodName, float time) => PlayerLoop.AddInvoke(this, methodName, time);

        public void CancelInvoke(string methodName) => PlayerLoop.CancelInvoke(this, methodName);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => m_Parent;

        public int childCount => m_Children.Count;

        public Transform GetChild(int index) => m_Children[index];

        /// <summary>
        /// worldPositionStays is ignored, so localPosition and localScale stay as they are. Unity,
        /// when it is true, adjusts them to keep the world placement.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (Object.IsNull(p))
            {
                p = null;
            }
            Attach(p);
            if (gameObject.activeInHierarchy)
            {
                PlayerLoop.Activate(gameObject);
            }
            else
            {
                PlayerLoop.StopInactiveCoroutines();
            }
        }

        // Takes the object out of its parent's children, or out of the roots.
        internal void Detach()
        {
            if (m_Parent != null)
            {
                m_Parent.m_Children.Remove(this);
            }
            else
            {
                PlayerLoop.RemoveRoot(gameObject);
            }
            m_Parent = null;
        }

        internal void Attach(Transform p)
        {
            Detach();
            m_Parent = p;
            if (p != null)
            {
                p.m_Children.Add(this);
            }
            else
            {
                PlayerLoop.AddRoot(gameObject);
            }
        }

        // Finds a child by name, or a descendant by a relative path "a/b", inactive ones too.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }
}
