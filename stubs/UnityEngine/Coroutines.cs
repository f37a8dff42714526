// A stand-in for the Unity engine: coroutines, yield instructions and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal bool m_Done;
        internal object m_Wait;
        internal float m_WaitUntil;
        internal int m_SetFrame;
        internal int m_SetTick;
        internal Coroutine m_Child;
        internal Coroutine m_Parent;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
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

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float waitUntil;

        public WaitForSecondsRealtime(float time)
        {
            waitUntil = Time.realtimeSinceStartup + time;
        }

        public override bool keepWaiting => Time.realtimeSinceStartup < waitUntil;
    }

    internal static class Coroutines
    {
        internal enum Phase
        {
            Fixed,
            Update,
            EndOfFrame
        }

        sealed class Invocation
        {
            internal MonoBehaviour owner;
            internal string method;
            internal float time;
        }

        static readonly List<Coroutine> running = new List<Coroutine>();
        static readonly List<Invocation> invocations = new List<Invocation>();
        static int tick;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                return null;
            if (!owner.m_GameObject.m_Live || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Routine = routine };
            running.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            for (;;)
            {
                bool more;
                try
                {
                    more = c.m_Routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                }
                if (c.m_Done)
                    return;
                if (!more)
                {
                    Finish(c);
                    return;
                }
                object y = c.m_Routine.Current;
                c.m_Wait = y;
                c.m_SetFrame = Time.m_FrameCount;
                c.m_SetTick = tick;
                if (y is WaitForSeconds seconds)
                    c.m_WaitUntil = Time.time + seconds.m_Seconds;
                Coroutine child = y as Coroutine;
                if (child == null && y is IEnumerator nested && !(y is CustomYieldInstruction))
                    child = Start(c.m_Owner, nested);
                if (child != null)
                {
                    if (child.m_Done)
                        continue;
                    c.m_Child = child;
                    child.m_Parent = c;
                }
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            c.m_Done = true;
            Coroutine parent = c.m_Parent;
            if (parent != null && parent.m_Child == c && !parent.m_Done)
            {
                parent.m_Child = null;
                Advance(parent);
            }
        }

        internal static void Resume(Phase phase)
        {
            tick++;
            int count = running.Count;
            bool anyDone = false;
            for (int i = 0; i < count; i++)
            {
                Coroutine c = running[i];
                if (!c.m_Done && c.m_Owner.m_Destroyed)
                    c.m_Done = true;
                if (c.m_Done)
                {
                    anyDone = true;
                    continue;
                }
                if (c.m_Child != null || c.m_SetTick >= tick)
                    continue;
                object y = c.m_Wait;
                bool ready;
                if (y is WaitForFixedUpdate)
                    ready = phase == Phase.Fixed;
                else if (y is WaitForEndOfFrame)
                    ready = phase == Phase.EndOfFrame;
                else if (phase != Phase.Update || c.m_SetFrame >= Time.m_FrameCount)
                    ready = false;
                else if (y is WaitForSeconds)
                    ready = Time.time >= c.m_WaitUntil;
                else if (y is CustomYieldInstruction custom)
                    ready = !custom.keepWaiting;
                else
                    ready = true;
                if (ready)
                    Advance(c);
            }
            if (anyDone)
                running.RemoveAll(c => c.m_Done);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running)
                if (ReferenceEquals(c.m_Owner, owner))
                    c.m_Done = true;
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time) =>
            invocations.Add(new Invocation { owner = owner, method = method, time = Time.time + time });

        internal static void RunInvokes()
        {
            foreach (Invocation i in invocations.ToArray())
            {
                if (i.owner.m_Destroyed)
                    invocations.Remove(i);
                else if (i.time <= Time.time)
                {
                    invocations.Remove(i);
                    Messages.Call(i.owner, i.method, null);
                }
            }
        }

        internal static void Clear()
        {
            running.Clear();
            invocations.Clear();
        }
    }
}
