// Engine stand-in (stubs/): plain headless replacement for the engine's Component, Behaviour and MonoBehaviour; not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal int m_RegIndex = -1;

        public GameObject gameObject
        {
            get { return m_GameObject; }
            internal set { m_GameObject = value; }
        }

        public Transform transform => m_GameObject?.transform;
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) Lifecycle.EnabledChanged(mb);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken, m_OnEnableCalled, m_Started;
        [NonSerialized] internal int m_Seq;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = this };
            co.m_Stack.Push(routine);
            Lifecycle.s_Coroutines.Add(co);
            Lifecycle.Step(co);
            return co;
        }

        public void Invoke(string methodName, float time)
        {
            var mi = Messages.FindMethod(GetType(), methodName, null);
            if (mi == null) { Debug.LogWarning("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called."); return; }
            Lifecycle.s_Invokes.Add(new Lifecycle.PendingInvoke { owner = this, method = mi, due = Time.s_Time + Math.Max(0f, time) });
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;

        internal Coroutine() { }
    }

    /// <summary>
    /// AsyncOperation has no members in this stub, unlike the engine's, which reports isDone and
    /// progress.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
    }
}
