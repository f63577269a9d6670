// Stand-in for UnityEngine.Events (UnityEvent, UnityAction): persistent listeners are not
// modelled, only the runtime ones added by code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> Calls = new List<Delegate>();

        internal void AddCall(Delegate call) { if (call != null) Calls.Add(call); }

        // A listener added during Invoke takes effect from the next Invoke.
        internal Delegate[] Snapshot() => Calls.ToArray();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);

        public void Invoke()
        {
            foreach (var call in Snapshot()) ((UnityAction)call)();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in Snapshot()) ((UnityAction<T0>)call)(arg0);
        }
    }
}
