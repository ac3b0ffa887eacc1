// Engine stand-in (stubs/): plain headless replacement for the engine's GameObject; not the engine's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Capsule, Plane and Quad are absent here; the engine's PrimitiveType also has them, numbered
    /// 1, 4 and 5.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Cylinder = 2,
        Cube = 3,
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_DontDestroy;
        internal int m_RegIndex = -1;
        readonly Transform m_Transform;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool register)
        {
            m_Name = name;
            m_Transform = new Transform();
            m_Transform.gameObject = this;
            m_Components.Add(m_Transform);
            if (register) Registry.Add(this);
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here; the engine throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            Lifecycle.ActivityChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Lifecycle.Wake(mb);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            m_Components.Add(c);
            if (m_RegIndex >= 0) Registry.Add(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }

        public T GetComponentInChildren<T>()
        {
            var list = new List<T>();
            Collect(m_Transform, false, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(m_Transform, includeInactive, list, false);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> list, bool first)
        {
            GameObject go = t.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components)
                if (c is T x && !c.m_Destroyed)
                {
                    list.Add(x);
                    if (first) return;
                }
            for (int i = 0; i < t.m_Children.Count; i++)
            {
                Collect(t.m_Children[i], includeInactive, list, first);
                if (first && list.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith("/");
            string[] parts = name.TrimStart('/').Split('/');
            foreach (GameObject go in Registry.GameObjects())
            {
                if (go.m_Name != parts[parts.Length - 1] || !go.activeInHierarchy) continue;
                Transform t = go.m_Transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_Parent;
                    ok = t != null && t.gameObject.m_Name == parts[i];
                }
                if (ok && (!rooted || t.m_Parent == null)) return go;
            }
            return null;
        }

        // Calls the named instance method (private too; one parameter or none) on each MonoBehaviour.
        internal void SendMessageInternal(string method, object arg)
        {
            foreach (Component c in m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || c.m_Destroyed) continue;
                MethodInfo mi = Messages.FindMethod(c.GetType(), method, arg);
                if (mi != null) Lifecycle.Invoke(mi, mb, mi.GetParameters().Length == 0 ? null : new[] { arg });
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
            go.AddComponent<MeshRenderer>();
            // Every primitive gets a BoxCollider in this stub; the engine gives a sphere a
            // SphereCollider and a cylinder a CapsuleCollider.
            go.AddComponent<BoxCollider>();
            return go;
        }
    }
}
