// Stand-in of the Unity engine: MonoBehaviour, coroutines, and the frame loop (Frames.Run runs one frame).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's MonoBehaviour, coroutines, Invoke and a frame loop in which each Frames.Run
    /// call advances one frame.
    /// </summary>
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    public class CustomYieldInstruction : IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_owner;
        internal object m_waiting;
        internal float m_resumeAt;
        internal bool m_done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_routines = new List<Coroutine>();
        readonly List<(string method, float at, float repeat)> m_invokes = new List<(string, float, float)>();
        public bool useGUILayout { get; set; } = true;

        /// <summary>
        /// Starts the coroutine even when the object is inactive or the component is disabled,
        /// unlike Unity, which refuses and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_owner = this };
            co.m_stack.Push(routine);
            m_routines.Add(co);
            Frames.Step(co, false);
            return co;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null)
                return;
            routine.m_done = true;
            m_routines.Remove(routine);
        }
        public void StopCoroutine(IEnumerator routine) => m_routines.RemoveAll(c => c.m_stack.Contains(routine));
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_routines)
                c.m_done = true;
            m_routines.Clear();
        }

        public void Invoke(string methodName, float time) => m_invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => m_invokes.Add((methodName, Time.time + time, repeatRate));
        public bool IsInvoking(string methodName) => m_invokes.Exists(i => i.method == methodName);
        public bool IsInvoking() => m_invokes.Count > 0;
        public void CancelInvoke() => m_invokes.Clear();
        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.method == methodName);

        internal void RunInvokes()
        {
            for (int i = 0; i < m_invokes.Count; i++)
            {
                var inv = m_invokes[i];
                if (inv.at > Time.time)
                    continue;
                if (inv.repeat >= 0f)
                    m_invokes[i] = (inv.method, Time.time + inv.repeat, inv.repeat);
                else
                    m_invokes.RemoveAt(i--);
                Messages.Send(this, inv.method);
            }
        }

        public static void print(object message) => Debug.Log(message);
    }

    // Bucle de frames: Start, Update, corrutinas, LateUpdate, fin de frame. Una llamada = un frame.
    public static class Frames
    {
        public static event Action BeforeFrame;

        public static void Run(int count = 1)
        {
            for (int i = 0; i < count; i++)
                RunOne();
        }

        static void RunOne()
        {
            Time.Advance();
            BeforeFrame?.Invoke();
            List<MonoBehaviour> live = Live();
            foreach (MonoBehaviour mb in live)
                if (!mb.m_started && mb.isActiveAndEnabled)
                {
                    mb.m_started = true;
                    Messages.Send(mb, "Start");
                }
            live = Live();
            // FixedUpdate runs exactly once per frame here, whereas Unity runs it zero or more
            // times per frame, depending on the fixed timestep.
            foreach (MonoBehaviour mb in live)
                if (mb.isActiveAndEnabled && mb.m_started)
                    Messages.Send(mb, "FixedUpdate");
            foreach (MonoBehaviour mb in live)
                if (mb.isActiveAndEnabled && mb.m_started)
                    Messages.Send(mb, "Update");
            foreach (MonoBehaviour mb in live)
                if (mb.isActiveAndEnabled)
                    mb.RunInvokes();
            ResumeRoutines(false);
            foreach (MonoBehaviour mb in live)
                if (mb.isActiveAndEnabled && mb.m_started)
                    Messages.Send(mb, "LateUpdate");
            ResumeRoutines(true);
        }

        static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.s_all.ToArray())
                foreach (Component c in go.m_components)
                    if (c is MonoBehaviour mb && !mb.m_destroyed)
                        list.Add(mb);
            return list;
        }

        static void ResumeRoutines(bool endOfFrame)
        {
            foreach (MonoBehaviour mb in Live())
                foreach (Coroutine co in mb.m_routines.ToArray())
                {
                    // A disabled component or an inactive object only pauses its coroutines here,
                    // and they resume once it is active again; Unity keeps them running while the
                    // component is disabled and stops them when the GameObject is deactivated.
                    if (co.m_done || !mb.isActiveAndEnabled)
                        continue;
                    // Only WaitForEndOfFrame waits for the second pass, so WaitForFixedUpdate
                    // resumes like yield null after Update, not after FixedUpdate as in Unity.
                    bool atEnd = co.m_waiting is WaitForEndOfFrame;
                    if (atEnd != endOfFrame)
                        continue;
                    Step(co, true);
                }
        }

        // Avanza la corrutina hasta su siguiente espera.
        internal static void Step(Coroutine co, bool resuming)
        {
            if (resuming)
            {
                object w = co.m_waiting;
                if (w is WaitForSeconds && Time.time < co.m_resumeAt)
                    return;
                if (w is IEnumerator inner && !(w is CustomYieldInstruction) && co.m_stack.Peek() != inner)
                    return;
                if (w is CustomYieldInstruction custom && custom.keepWaiting)
                    return;
                if (w is Coroutine other && !other.m_done)
                    return;
            }
            while (co.m_stack.Count > 0)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                    co.m_stack.Clear();
                    break;
                }
                if (!more)
                {
                    co.m_stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    co.m_stack.Push(nested);
                    continue;
                }
                co.m_waiting = y;
                if (y is WaitForSeconds ws)
                    co.m_resumeAt = Time.time + ws.m_seconds;
                return;
            }
            co.m_done = true;
            co.m_owner.m_routines.Remove(co);
        }
    }
}
