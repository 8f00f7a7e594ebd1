// Stand-in for Unity's UnityEngine.Events (not Unity's code): UnityEvent with runtime and persistent listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        // Persistent listeners stand for the ones set in a prefab; they survive Instantiate, runtime ones do not.
        internal readonly List<Delegate> persistent = new();
        internal readonly List<Delegate> runtime = new();
        internal UnityEventBase CloneSerialized()
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            copy.persistent.AddRange(persistent);
            return copy;
        }
        protected IEnumerable<Delegate> Listeners()
        {
            foreach (var d in persistent.ToArray()) yield return d;
            foreach (var d in runtime.ToArray()) yield return d;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => runtime.Add(call);
        /// <summary>
        /// List.Remove drops only the first registration of the listener, whereas Unity's
        /// RemoveListener removes every matching runtime call.
        /// </summary>
        public void RemoveListener(UnityAction call) => runtime.Remove(call);
        public void AddPersistentListener(UnityAction call) => persistent.Add(call);
        public void Invoke() { foreach (UnityAction d in Listeners()) d(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => runtime.Add(call);
        public void RemoveListener(UnityAction<T0> call) => runtime.Remove(call);
        public void AddPersistentListener(UnityAction<T0> call) => persistent.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> d in Listeners()) d(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => runtime.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => runtime.Remove(call);
        public void AddPersistentListener(UnityAction<T0, T1> call) => persistent.Add(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> d in Listeners()) d(arg0, arg1); }
    }
}
