// Stand-in for Unity's coroutine scheduler: UnityEngine.Coroutine and the resumption of yielded instructions
// (null, WaitForSeconds, WaitForEndOfFrame, a Coroutine, an AsyncOperation, a nested IEnumerator).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, EndOfFrame, Routine, Async }

        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        internal int yieldFrame;
        internal double until;
        internal Coroutine waitFor;
        internal AsyncOperation operation;

        internal Coroutine() { }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static void Clear()
        {
            foreach (Coroutine c in running) c.done = true;
            running.Clear();
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            running.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine, IEnumerator enumerator)
        {
            foreach (Coroutine c in running)
                if (ReferenceEquals(c.owner, owner) && (ReferenceEquals(c, routine) || (enumerator != null && ReferenceEquals(c.root, enumerator))))
                    c.done = true;
            running.RemoveAll(c => c.done);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running)
                if (ReferenceEquals(c.owner, owner)) c.done = true;
            running.RemoveAll(c => c.done);
        }

        /// <summary>Resumes the coroutines whose wait is over: the ones after Update, or the end-of-frame ones.</summary>
        internal static void Tick(bool endOfFrame)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                bool ready;
                switch (c.wait)
                {
                    case Coroutine.Wait.EndOfFrame: ready = endOfFrame; break;
                    case Coroutine.Wait.Seconds: ready = !endOfFrame && c.yieldFrame < Time.frameCount && Time.timeAsDouble >= c.until; break;
                    case Coroutine.Wait.Routine: ready = !endOfFrame && c.waitFor.done; break;
                    case Coroutine.Wait.Async: ready = !endOfFrame && c.operation.isDone; break;
                    default: ready = !endOfFrame && c.yieldFrame < Time.frameCount; break;
                }
                if (ready) Step(c);
            }
            running.RemoveAll(c => c.done);
        }

        private static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.stack.Count == 0) { c.done = true; return; }
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    c.done = true;
                    Debug.LogException(e);
                    return;
                }
                if (c.done) return;
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                c.yieldFrame = Time.frameCount;
                switch (y)
                {
                    case WaitForSeconds w:
                        c.wait = Coroutine.Wait.Seconds;
                        c.until = Time.timeAsDouble + w.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        c.wait = Coroutine.Wait.EndOfFrame;
                        return;
                    case Coroutine other:
                        c.wait = Coroutine.Wait.Routine;
                        c.waitFor = other;
                        return;
                    case AsyncOperation op:
                        c.wait = Coroutine.Wait.Async;
                        c.operation = op;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    default:
                        c.wait = Coroutine.Wait.Frame;
                        return;
                }
            }
        }
    }
}
