// Stand-in for the Unity engine: Coroutine and the yield instructions the frame loop understands.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        /// <summary>
        /// No constructor takes the seconds in this stub, unlike Unity's WaitForSeconds(float).
        /// Only the implicit parameterless constructor exists, so m_Seconds stays 0 and a yield of
        /// it resumes at the next frame.
        /// </summary>
        internal readonly float m_Seconds;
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

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerators run inside) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, FixedUpdate, EndOfFrame }

        internal readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Phase m_Phase = Phase.Update;
        float m_ResumeAt = -1f;          // scaled time for WaitForSeconds
        Coroutine m_WaitingFor;          // another coroutine
        int m_ReadyFrame;                // a plain yield resumes on a later frame

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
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
