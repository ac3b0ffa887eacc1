// Engine stand-in (stubs/): plain headless object registry and lifecycle messages; not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    // Live scene objects: every GameObject and its components, bucketed by exact component type.
    static class Registry
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly Dictionary<Type, List<Component>> s_ByType = new Dictionary<Type, List<Component>>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] s_Sorted = new MonoBehaviour[0];
        static bool s_SortDirty;
        static int s_Seq;

        internal static void Add(GameObject go)
        {
            go.m_RegIndex = s_GameObjects.Count;
            s_GameObjects.Add(go);
            foreach (Component c in go.m_Components) Add(c);
        }

        internal static void Add(Component c)
        {
            if (!s_ByType.TryGetValue(c.GetType(), out List<Component> list)) s_ByType[c.GetType()] = list = new List<Component>();
            c.m_RegIndex = list.Count;
            list.Add(c);
            if (c is MonoBehaviour mb)
            {
                mb.m_Seq = ++s_Seq;
                s_Behaviours.Add(mb);
                s_SortDirty = true;
            }
        }

        internal static void Remove(GameObject go)
        {
            if (go.m_RegIndex < 0) return;
            GameObject last = s_GameObjects[s_GameObjects.Count - 1];
            s_GameObjects[go.m_RegIndex] = last;
            last.m_RegIndex = go.m_RegIndex;
            s_GameObjects.RemoveAt(s_GameObjects.Count - 1);
            go.m_RegIndex = -1;
        }

        internal static void Remove(Component c)
        {
            if (c.m_RegIndex < 0) return;
            List<Component> list = s_ByType[c.GetType()];
            Component last = list[list.Count - 1];
            list[c.m_RegIndex] = last;
            last.m_RegIndex = c.m_RegIndex;
            list.RemoveAt(list.Count - 1);
            c.m_RegIndex = -1;
            if (c is MonoBehaviour mb)
            {
                s_Behaviours.Remove(mb);
                s_SortDirty = true;
            }
        }

        internal static IEnumerable<GameObject> GameObjects() => s_GameObjects.ToArray();

        internal static IEnumerable<Component> ComponentsOf(Type t)
        {
            var result = new List<Component>();
            foreach (KeyValuePair<Type, List<Component>> kv in s_ByType)
                if (t.IsAssignableFrom(kv.Key)) result.AddRange(kv.Value);
            return result;
        }

        // Behaviours in DefaultExecutionOrder, then in creation order.
        internal static MonoBehaviour[] Sorted()
        {
            if (s_SortDirty)
            {
                s_Sorted = s_Behaviours.ToArray();
                Array.Sort(s_Sorted, (a, b) =>
                {
                    int oa = Messages.Of(a.GetType()).order, ob = Messages.Of(b.GetType()).order;
                    // Equal execution orders fall back to creation order (m_Seq), giving a fixed
                    // sequence that Unity does not promise for behaviours of equal order.
                    return oa != ob ? oa.CompareTo(ob) : a.m_Seq.CompareTo(b.m_Seq);
                });
                s_SortDirty = false;
            }
            return s_Sorted;
        }
    }

    // The message methods of each behaviour type, found once by reflection (instance methods, private too).
    sealed class Messages
    {
        internal Action<MonoBehaviour> Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
        internal int order;
        static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();

        internal static Messages Of(Type t)
        {
            if (s_Cache.TryGetValue(t, out Messages m)) return m;
            m = new Messages();
            foreach (FieldInfo f in typeof(Messages).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                if (f.FieldType == typeof(Action<MonoBehaviour>)) f.SetValue(m, Compile(t, f.Name));
            var eo = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            m.order = eo != null ? eo.order : 0;
            s_Cache[t] = m;
            return m;
        }

        static Action<MonoBehaviour> Compile(Type t, string name)
        {
            MethodInfo mi = FindMethod(t, name, null);
            if (mi == null || mi.GetParameters().Length != 0) return null;
            ParameterExpression p = Expression.Parameter(typeof(MonoBehaviour), "b");
            return Expression.Lambda<Action<MonoBehaviour>>(Expression.Call(Expression.Convert(p, t), mi), p).Compile();
        }

        // The most derived instance method of that name taking no argument, or one that accepts arg.
        internal static MethodInfo FindMethod(Type t, string name, object arg)
        {
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo mi in t.GetMethods(f))
                {
                    if (mi.Name != name || mi.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = mi.GetParameters();
                    if (ps.Length == 0 || (ps.Length == 1 && arg != null && ps[0].ParameterType.IsInstanceOfType(arg))) return mi;
                }
            return null;
        }
    }

    static class Lifecycle
    {
        internal struct PendingInvoke
        {
            internal MonoBehaviour owner;
            internal MethodInfo method;
            internal double due;
        }

        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();
        static readonly List<KeyValuePair<Object, double>> s_PendingDestroy = new List<KeyValuePair<Object, double>>();

        internal static void Call(MonoBehaviour b, Action<MonoBehaviour> message)
        {
            if (message == null) return;
            try
            {
                message(b);
            }
            catch (Exception e)
            {
                Debug.LogExceptionInternal(e);
            }
        }

        // Calls m by reflection; what it throws is logged.
        internal static void Invoke(MethodInfo m, object target, object[] args)
        {
            try
            {
                m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogExceptionInternal(e.InnerException ?? e);
            }
        }

        // Awake (once) and OnEnable for a behaviour whose object is active in the hierarchy.
        internal static void Wake(MonoBehaviour b)
        {
            Messages m = Messages.Of(b.GetType());
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Call(b, m.Awake);
            }
            if (b.enabled && !b.m_OnEnableCalled && !b.m_Destroyed && b.gameObject.activeInHierarchy)
            {
                b.m_OnEnableCalled = true;
                Call(b, m.OnEnable);
            }
        }

        static void Disable(MonoBehaviour b)
        {
            if (!b.m_OnEnableCalled) return;
            b.m_OnEnableCalled = false;
            Call(b, Messages.Of(b.GetType()).OnDisable);
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (b.m_Destroyed || b.gameObject == null || !b.m_Awoken || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(b);
            else Disable(b);
        }

        // Sends Awake/OnEnable or OnDisable through the subtree of go after its activeInHierarchy changed.
        internal static void ActivityChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was == now || go.m_RegIndex < 0) return;
            Walk(go.transform, now, true);
        }

        static void Walk(Transform t, bool activate, bool root)
        {
            GameObject go = t.gameObject;
            if (!root && !go.m_ActiveSelf) return;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour b && !b.m_Destroyed)
                {
                    if (activate) Wake(b);
                    else Disable(b);
                }
            foreach (Transform ch in t.m_Children.ToArray()) Walk(ch, activate, false);
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            s_PendingDestroy.Add(new KeyValuePair<Object, double>(obj, Time.s_Time + Math.Max(0f, t)));
        }

        // Destroys the queued objects whose time has come (end of frame).
        internal static void ProcessDestroys()
        {
            for (int i = 0; i < s_PendingDestroy.Count; i++)
            {
                KeyValuePair<Object, double> kv = s_PendingDestroy[i];
                if (kv.Value > Time.s_Time && !kv.Key.m_Destroyed) continue;
                s_PendingDestroy.RemoveAt(i--);
                if (!kv.Key.m_Destroyed) DestroyNow(kv.Key);
            }
        }

        /// <summary>
        /// Destroying a Transform returns silently here, whereas Unity logs an error for it. An
        /// object that is neither a GameObject nor a Component, such as a ScriptableObject, is only
        /// marked destroyed, without the OnDisable and OnDestroy calls Unity makes on it.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform) return;
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    Disable(b);
                    if (b.m_Awoken) Call(b, Messages.Of(b.GetType()).OnDestroy);
                }
                c.m_Destroyed = true;
                c.gameObject?.m_Components.Remove(c);
                Registry.Remove(c);
            }
            else obj.m_Destroyed = true;
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            var all = new List<GameObject>();
            Gather(go.transform, all);
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is MonoBehaviour b) Disable(b);
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is MonoBehaviour b && b.m_Awoken && !b.m_Destroyed) Call(b, Messages.Of(b.GetType()).OnDestroy);
            go.transform.m_Parent?.m_Children.Remove(go.transform);
            go.transform.m_Parent = null;
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components)
                {
                    c.m_Destroyed = true;
                    Registry.Remove(c);
                }
                g.m_Destroyed = true;
                Registry.Remove(g);
            }
        }

        static void Gather(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (Transform ch in t.m_Children) Gather(ch, all);
        }

        // Start for every enabled, active behaviour that has not started yet.
        internal static void StartPass()
        {
            foreach (MonoBehaviour b in Registry.Sorted())
            {
                if (b.m_Started || !b.m_Awoken || b.m_Destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                b.m_Started = true;
                Call(b, Messages.Of(b.GetType()).Start);
            }
        }

        internal static void Pass(Func<Messages, Action<MonoBehaviour>> pick)
        {
            foreach (MonoBehaviour b in Registry.Sorted())
            {
                Action<MonoBehaviour> m = pick(Messages.Of(b.GetType()));
                if (m == null || !b.m_Started || b.m_Destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                Call(b, m);
            }
        }

        internal static void RunInvokes()
        {
            PendingInvoke[] due = s_Invokes.FindAll(p => p.due <= Time.s_Time).ToArray();
            s_Invokes.RemoveAll(p => p.due <= Time.s_Time);
            foreach (PendingInvoke p in due)
            {
                if (!p.owner.m_Destroyed) Invoke(p.method, p.owner, null);
            }
        }

        internal static void RunCoroutines()
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Owner.m_Destroyed || !co.m_Owner.gameObject.activeInHierarchy) co.m_Done = true;
                if (!co.m_Done) Step(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // Runs a coroutine up to its next yield: an IEnumerator runs nested, anything else waits a frame.
        internal static void Step(Coroutine co)
        {
            // A yielded value that is not an IEnumerator, whatever it is, only pauses the
            // coroutine until the next RunCoroutines call. Unity instead picks the resume point
            // from the yielded instruction, for example end of frame, the next fixed step or a
            // finished AsyncOperation.
            while (co.m_Stack.Count > 0)
            {
                IEnumerator e = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = e.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogExceptionInternal(ex);
                    break;
                }
                if (!more) { co.m_Stack.Pop(); continue; }
                if (e.Current is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                return;
            }
            co.m_Done = true;
        }

        // Every live root object (or only those not kept across loads) is destroyed with its messages.
        internal static void DestroyAll(bool keepDontDestroy)
        {
            foreach (GameObject go in Registry.GameObjects())
                if (!go.m_Destroyed && go.transform.m_Parent == null && !(keepDontDestroy && go.m_DontDestroy))
                    DestroyGameObject(go);
        }

        internal static void Reset()
        {
            DestroyAll(false);
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_PendingDestroy.Clear();
        }
    }
}
