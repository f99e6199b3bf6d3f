// Stand-in for the Unity engine's coroutines and yield instructions: Coroutine,
// WaitForSeconds, WaitForSecondsRealtime, AsyncOperation, CustomYieldInstruction, nested
// enumerators, and the scheduler that resumes them once a frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Wait;
        internal int WaitFrame;
        internal float Until;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }
    }

    // Both waits count real time: there is no time scale here.
    public class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : WaitForSeconds
    {
        public WaitForSecondsRealtime(float time) : base(time)
        {
        }
    }

    public abstract class AsyncOperation
    {
        public abstract bool isDone { get; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        // Runs the coroutine up to its next yield; a yielded enumerator runs to its end first.
        private static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                if (co.Stack.Count == 0)
                {
                    co.Done = true;
                    return;
                }
                IEnumerator top = co.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    co.Done = true;
                    Debug.LogError(e);
                    return;
                }
                if (!moved)
                {
                    co.Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    co.Stack.Push(nested);
                    continue;
                }
                co.Wait = y;
                co.WaitFrame = Time.frameCount;
                if (y is WaitForSeconds ws)
                {
                    co.Until = Time.realtimeSinceStartup + ws.Seconds;
                }
                return;
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (Time.frameCount <= co.WaitFrame)
            {
                return false;
            }
            switch (co.Wait)
            {
                case WaitForSeconds _:
                    return Time.realtimeSinceStartup >= co.Until;
                case Coroutine other:
                    return other.Done;
                case AsyncOperation op:
                    return op.isDone;
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                default:
                    return true;
            }
        }

        internal static void Tick()
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (co.Done)
                {
                    continue;
                }
                // A deactivated owner's coroutines were stopped when it was deactivated
                // (StopInactiveCoroutines); a destroyed owner's stop here.
                if (Object.IsNull(co.Owner))
                {
                    co.Done = true;
                }
                else if (Ready(co))
                {
                    Advance(co);
                }
            }
            running.RemoveAll(c => c.Done);
        }

        internal static void StopWhere(Func<MonoBehaviour, bool> match)
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (Object.IsNull(co.Owner) || match(co.Owner))
                {
                    co.Done = true;
                }
            }
            running.RemoveAll(c => c.Done);
        }
    }
}
