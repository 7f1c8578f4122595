// Stand-in for the Unity engine: UnityEngine.Events (UnityAction delegates, UnityEvent with runtime listeners and persistent-call count).
using System;
using System.Collections.Generic;
using System.Reflection;
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);
    public enum PersistentListenerState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    [Serializable] public abstract class UnityEventBase
    {
        [NonSerialized] internal readonly List<Delegate> m_Listeners = new List<Delegate>();
        /// <summary>
        /// This stub always returns 0 because it holds no persistent listeners set in the
        /// Inspector; Unity counts the serialized ones, and only listeners added through
        /// AddListener exist here.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public string GetPersistentMethodName(int index) => "";
        public Object GetPersistentTarget(int index) => null;
        /// <summary>
        /// This stub does nothing here, while Unity switches whether the persistent listener at
        /// that index is called.
        /// </summary>
        public void SetPersistentListenerState(int index, PersistentListenerState state) { }
        public void RemoveAllListeners() => m_Listeners.Clear();
        protected void Add(Delegate d) { if (d != null) m_Listeners.Add(d); }
        protected void Remove(Delegate d) { int i = m_Listeners.LastIndexOf(d); if (i >= 0) m_Listeners.RemoveAt(i); }
        public void RemoveListener(object targetObj, MethodInfo method) => m_Listeners.RemoveAll(d => ReferenceEquals(d.Target, targetObj) && d.Method == method);
        protected void Each<TD>(Action<TD> call) where TD : Delegate
        {
            foreach (var d in m_Listeners.ToArray()) { try { call((TD)d); } catch (Exception e) { Debug.LogException(e); } }
        }
    }
    [Serializable] public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() => Each<UnityAction>(d => d());
    }
    [Serializable] public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 a) => Each<UnityAction<T0>>(d => d(a));
    }
    [Serializable] public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 a, T1 b) => Each<UnityAction<T0, T1>>(d => d(a, b));
    }
    [Serializable] public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 a, T1 b, T2 c) => Each<UnityAction<T0, T1, T2>>(d => d(a, b, c));
    }
}
