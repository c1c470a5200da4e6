// Stand-in for UnityEngine's coroutine types: Coroutine, YieldInstruction, WaitForSeconds and
// WaitForEndOfFrame (Engine runs them).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum WaitKind
        {
            Frame,
            Seconds,
            EndOfFrame,
            Other
        }

        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal WaitKind m_Wait;
        internal float m_Until;
        internal Coroutine m_WaitFor;
        internal long m_WaitTick;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>
    /// Engine resumes these right after LateUpdate, whereas Unity waits until after rendering,
    /// which this stub lacks.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
