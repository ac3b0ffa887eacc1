// Engine stand-in (stubs/): plain headless object cloning for Instantiate; not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    // Engine components: every instance field copied shallowly (arrays cloned), except [NonSerialized].
    // Game scripts: the serialization rules (public or [SerializeField] fields of serializable types,
    // deep-copied). References into the copied hierarchy are pointed at the copies; other references are kept.
    static class Cloner
    {
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject CloneHierarchy(GameObject src, Vector3 pos, Quaternion rot)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneObject(src.transform, null, map, pairs);
            root.m_Name = src.m_Name + "(Clone)";
            root.transform.localPosition = pos;
            root.transform.localRotation = rot;
            foreach (KeyValuePair<Component, Component> p in pairs) CopyFields(p.Key, p.Value, map);
            Register(root.transform);
            Lifecycle.ActivityChanged(root, false);
            return root;
        }

        static GameObject CloneObject(Transform st, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject sg = st.gameObject;
            var g = new GameObject(sg.m_Name, false) { layer = sg.layer, tag = sg.tag, hideFlags = sg.hideFlags };
            g.m_ActiveSelf = sg.m_ActiveSelf;
            map[sg] = g;
            map[st] = g.transform;
            if (parent != null) g.transform.SetParent(parent, false);
            g.transform.localPosition = st.localPosition;
            g.transform.localRotation = st.localRotation;
            g.transform.localScale = st.localScale;
            foreach (Component c in sg.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(nc);
                map[c] = nc;
                pairs.Add(new KeyValuePair<Component, Component>(c, nc));
            }
            foreach (Transform ch in st.m_Children) CloneObject(ch, g.transform, map, pairs);
            return g;
        }

        static void Register(Transform t)
        {
            Registry.Add(t.gameObject);
            foreach (Transform ch in t.m_Children) Register(ch);
        }

        static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour b) ((Behaviour)dst).enabled = b.enabled;
            for (Type t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Assembly == s_Engine;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsNotSerialized) continue;
                    if (engine) f.SetValue(dst, Shallow(f.GetValue(src), map));
                    else if (Serialized(f)) f.SetValue(dst, Deep(f.GetValue(src), f.FieldType, map, 0));
                }
            }
        }

        static object Shallow(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return Remap(o, map);
            if (!(v is Array a)) return v;
            var c = (Array)a.Clone();
            if (typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                for (int i = 0; i < c.Length; i++) c.SetValue(Remap((Object)c.GetValue(i), map), i);
            return c;
        }

        static Object Remap(Object o, Dictionary<Object, Object> map) =>
            !ReferenceEquals(o, null) && map.TryGetValue(o, out Object r) ? r : o;

        internal static bool Serialized(FieldInfo f) =>
            !f.IsNotSerialized && !f.IsInitOnly && !f.IsLiteral && !f.IsStatic
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && CanSerialize(f.FieldType, true);

        internal static bool CanSerialize(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsValueType && t.Assembly == s_Engine) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && CanSerialize(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return allowCollection && CanSerialize(t.GetGenericArguments()[0], false);
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsGenericType
                && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != s_Engine;
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type t)
        {
            var chain = new List<Type>();
            for (; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (Type c in chain)
                foreach (FieldInfo f in c.GetFields(Fields))
                    if (Serialized(f)) yield return f;
        }

        static object Deep(object v, Type t, Dictionary<Object, Object> map, int depth)
        {
            // A null class, array or list value stays null in the copy here, while the engine's
            // serializer turns such a field into a new default instance or an empty array or list.
            if (v == null || depth > 10) return null;
            if (v is Object o) return Remap(o, map);
            if (t.IsPrimitive || t.IsEnum || v is string || (t.IsValueType && t.Assembly == s_Engine)) return v;
            if (v is Array a)
            {
                Type e = t.GetElementType();
                Array c = Array.CreateInstance(e, a.Length);
                for (int i = 0; i < a.Length; i++) c.SetValue(Deep(a.GetValue(i), e, map, depth + 1), i);
                return c;
            }
            if (v is IList list)
            {
                Type e = t.GetGenericArguments()[0];
                var c = (IList)Activator.CreateInstance(t);
                foreach (object x in list) c.Add(Deep(x, e, map, depth + 1));
                return c;
            }
            object r = t.IsValueType ? v : New(t);
            foreach (FieldInfo f in SerializedFields(t)) f.SetValue(r, Deep(f.GetValue(v), f.FieldType, map, depth + 1));
            return r;
        }

        static object New(Type t) =>
            t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : FormatterServices.GetUninitializedObject(t);
    }
}
