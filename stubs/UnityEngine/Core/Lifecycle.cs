// Stand-in for Unity's player loop: the live objects, the MonoBehaviour messages (found by reflection like Unity),
// activation, deferred destruction and the order of a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps static lists of every registered GameObject and MonoBehaviour and sends them their
    /// messages by reflection. Message looks a method up once per type and name, including misses.
    /// It searches declared methods from the concrete type upward and stops before MonoBehaviour.
    /// Refresh sends Awake once, on first activation, and then OnEnable or OnDisable as the enabled
    /// state changes. TearDown sends OnDisable, then OnDestroy, but OnDestroy only for a behaviour
    /// that was awoken. Destroy requests wait in a timestamped queue until RunDestroys finds them
    /// due. Reset empties every list and the coroutines between runs.
    /// </summary>
    internal static class Lifecycle
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, double at)> pendingDestroys = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => gameObjects.Add(go);
        internal static IEnumerable<GameObject> AllGameObjects() => gameObjects.ToArray();
        internal static IEnumerable<GameObject> Roots() => gameObjects.Where(g => g.transform.parent is null).ToArray();

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        private static MethodInfo Message(Type type, string name, Type arg = null)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            Type[] sig = arg == null ? Type.EmptyTypes : new[] { arg };
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, sig, null);
                if (found != null) break;
            }
            messages[(type, name)] = found;
            return found;
        }

        /// <summary>Sends a message to a behaviour; an exception is logged like Unity and does not stop the frame.</summary>
        internal static void Send(MonoBehaviour mb, string name, object arg = null, Type argType = null)
        {
            MethodInfo m = Message(mb.GetType(), name, argType);
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, argType == null ? null : new[] { arg });
                if (r is IEnumerator routine && mb && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                Refresh(mb);
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb) => Refresh(mb);

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true)) Refresh(mb);
        }

        /// <summary>Brings a behaviour's Awake/OnEnable/OnDisable state in line with its object's active state.</summary>
        private static void Refresh(MonoBehaviour mb)
        {
            if (mb.destroyed || mb.destroyCalled) return;
            bool active = mb.gameObject.activeInHierarchy;
            if (active && !mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
                if (mb.destroyed || mb.destroyCalled) return;
            }
            if (!active) Coroutines.StopAll(mb);
            if (mb.isActiveAndEnabled && !mb.enabledCalled)
            {
                mb.enabledCalled = true;
                Send(mb, "OnEnable");
            }
            else if (!mb.isActiveAndEnabled && mb.enabledCalled)
            {
                mb.enabledCalled = false;
                Send(mb, "OnDisable");
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay) =>
            pendingDestroys.Add((obj, delay > 0f ? Time.timeAsDouble + delay : double.NegativeInfinity));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var all = go.GetComponentsInChildren<Component>(true);
                    foreach (MonoBehaviour mb in all.OfType<MonoBehaviour>()) TearDown(mb);
                    go.transform.parent?.m_Children.Remove(go.transform);
                    go.transform.m_Parent = null;
                    foreach (Component c in all)
                    {
                        c.destroyed = true;
                        c.gameObject.destroyed = true;
                    }
                    gameObjects.RemoveAll(g => g.destroyed);
                    behaviours.RemoveAll(b => b.destroyed);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted: destroy the GameObject instead");
                    break;
                case Component c:
                    if (c is MonoBehaviour m) TearDown(m);
                    c.destroyed = true;
                    c.gameObject.Detach(c);
                    if (c is MonoBehaviour mb2) behaviours.Remove(mb2);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void TearDown(MonoBehaviour mb)
        {
            if (mb.destroyCalled) return;
            if (mb.enabledCalled)
            {
                mb.enabledCalled = false;
                Send(mb, "OnDisable");
            }
            mb.destroyCalled = true;
            Coroutines.StopAll(mb);
            if (mb.awoken) Send(mb, "OnDestroy");
        }

        internal static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (MonoBehaviour mb in behaviours.ToArray())
                {
                    if (mb.started || !mb.enabledCalled || mb.destroyed || mb.destroyCalled) continue;
                    mb.started = true;
                    any = true;
                    Send(mb, "Start");
                }
            }
        }

        internal static void SendToStarted(string message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb.started && mb.enabledCalled && !mb.destroyed) Send(mb, message);
        }

        internal static void SendToAwoken(string message, object arg = null, Type argType = null)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb.awoken && !mb.destroyed && mb.gameObject.activeInHierarchy) Send(mb, message, arg, argType);
        }

        internal static void RunDestroys()
        {
            if (pendingDestroys.Count == 0) return;
            double now = Time.timeAsDouble;
            var due = pendingDestroys.Where(p => p.at <= now).ToList();
            pendingDestroys.RemoveAll(p => p.at <= now);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        internal static void Reset()
        {
            foreach (GameObject go in Roots()) DestroyNow(go);
            foreach (GameObject go in gameObjects) go.destroyed = true;
            gameObjects.Clear();
            behaviours.Clear();
            pendingDestroys.Clear();
            Coroutines.Clear();
        }
    }
}
