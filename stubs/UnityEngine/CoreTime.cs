// Stand-in for Unity's Time, Application and coroutines (Coroutine, WaitForSeconds).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Here the host advances this with the frame time it is given, instead of reading a real
        /// clock as Unity does.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static partial class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    // A running coroutine: a stack of enumerators (nested ones on top) and what it waits for.
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private float m_ResumeAt = float.NegativeInfinity;
        private Coroutine m_WaitFor;
        internal int m_LastFrame = -1;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Stack.Clear();
        }

        internal bool Ready => !m_Done && Time.time >= m_ResumeAt && (m_WaitFor == null || m_WaitFor.m_Done);

        // Runs until the next yield that waits; true while the coroutine lives.
        internal bool Step()
        {
            m_LastFrame = Time.frameCount;
            m_WaitFor = null;
            m_ResumeAt = float.NegativeInfinity;
            while (!m_Done && m_Stack.Count > 0)
            {
                IEnumerator top = m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    break;
                }
                if (!more)
                {
                    m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    m_Stack.Push(nested);
                    continue;
                }
                if (y is Coroutine other)
                {
                    if (other.m_Done) continue;
                    m_WaitFor = other;
                    return true;
                }
                // Any other yielded value, WaitForEndOfFrame included, resumes on a later frame,
                // whereas Unity resumes WaitForEndOfFrame at the end of the same frame.
                if (y is WaitForSeconds w) m_ResumeAt = Time.time + w.m_Seconds;
                return true;
            }
            m_Done = true;
            return false;
        }
    }
}
