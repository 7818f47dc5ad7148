// Stand-in for the Unity engine: Coroutine and the yield instructions the frame loop understands.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_Until) return true;
                m_Until = -1f;
                return false;
            }
        }
        public override void Reset() => m_Until = -1f;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerators run inside) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, FixedUpdate, EndOfFrame }

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly string m_MethodName;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Phase m_Phase = Phase.Update;
        float m_ResumeAt = -1f;          // scaled time for WaitForSeconds
        Coroutine m_WaitingFor;          // another coroutine
        int m_ReadyFrame;                // a plain yield resumes on a later frame

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_MethodName = MethodNameOf(routine);
            m_Stack.Push(routine);
        }

        static string MethodNameOf(IEnumerator routine)
        {
            // Compiler-made iterators are named "<Method>d__N".
            string n = routine.GetType().Name;
            int lt = n.IndexOf('<'), gt = n.IndexOf('>');
            return lt == 0 && gt > 1 ? n.Substring(1, gt - 1) : n;
        }

        internal void Stop()
        {
            m_Done = true;
            m_Stack.Clear();
            m_Owner.m_Coroutines.Remove(this);
        }

        /// <summary>True when the coroutine wants to run now, in this phase of the frame.</summary>
        internal bool Ready(Phase phase)
        {
            if (m_Done || phase != m_Phase) return false;
            if (m_Phase == Phase.Update && Time.frameCount < m_ReadyFrame) return false;
            if (m_WaitingFor != null)
            {
                if (!m_WaitingFor.m_Done) return false;
                m_WaitingFor = null;
            }
            if (m_ResumeAt >= 0f)
            {
                if (Time.time < m_ResumeAt) return false;
                m_ResumeAt = -1f;
            }
            if (m_Stack.Count > 0 && m_Stack.Peek() is CustomYieldInstruction custom)
            {
                if (custom.keepWaiting) return false;
                m_Stack.Pop();
            }
            return true;
        }

        /// <summary>Runs the coroutine until its next yield (or its end).</summary>
        internal void Advance()
        {
            while (!m_Done)
            {
                if (m_Stack.Count == 0) { Finish(); return; }
                var top = m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, m_Owner);
                    Finish();
                    return;
                }
                if (m_Done) return;
                if (!more)
                {
                    m_Stack.Pop();
                    continue;
                }
                if (Wait(top.Current)) return;
            }
        }

        /// <summary>Sets up the wait for a yielded value; false when the coroutine continues at once.</summary>
        bool Wait(object yielded)
        {
            m_Phase = Phase.Update;
            m_ReadyFrame = Time.frameCount + 1;
            switch (yielded)
            {
                case null:
                    return true;
                case WaitForSeconds w:
                    m_ResumeAt = Time.time + w.m_Seconds;
                    return true;
                case WaitForFixedUpdate _:
                    m_Phase = Phase.FixedUpdate;
                    return true;
                case WaitForEndOfFrame _:
                    m_Phase = Phase.EndOfFrame;
                    return true;
                case Coroutine other:
                    if (other.m_Done) return false;
                    m_WaitingFor = other;
                    return true;
                case CustomYieldInstruction custom:
                    if (!custom.keepWaiting) return false;
                    m_Stack.Push(custom);
                    return true;
                case IEnumerator nested:
                    m_Stack.Push(nested);
                    return false;
                default:
                    return true;
            }
        }

        void Finish()
        {
            m_Done = true;
            m_Stack.Clear();
            m_Owner.m_Coroutines.Remove(this);
        }
    }
}
