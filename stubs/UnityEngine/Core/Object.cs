// Engine stand-in (stubs/): plain headless replacement for the engine's Object; not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        static int s_NextId;
        readonly int m_Id = ++s_NextId;
        // Set when the (deferred) destroy has really happened; from then on the object equals null.
        [NonSerialized] internal bool m_Destroyed;
        internal string m_Name = "";

        public string name
        {
            get { return this is Component c ? (c.gameObject != null ? c.gameObject.m_Name : "") : m_Name; }
            set
            {
                if (this is Component c) { if (c.gameObject != null) c.gameObject.m_Name = value; }
                else m_Name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_Id;

        public override int GetHashCode() => m_Id;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xd = Dead(x), yd = Dead(y);
            if (xd || yd) return xd && yd;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            Lifecycle.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            Lifecycle.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.Root.gameObject.m_DontDestroy = true;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Cloner.CloneHierarchy(original, position, rotation);

        /// <summary>
        /// Only components are searched, so a GameObject or ScriptableObject type for T finds
        /// nothing here, whereas Unity also finds those.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Component c in Registry.ComponentsOf(typeof(T)))
                if (c is T t && c.gameObject.activeInHierarchy) list.Add(t);
            return list.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Component c in Registry.ComponentsOf(typeof(T)))
                if (c is T t && c.gameObject.activeInHierarchy) return t;
            return null;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only runs the constructor, whereas Unity's CreateInstance also sends Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
