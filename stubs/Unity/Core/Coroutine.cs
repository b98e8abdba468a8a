// Stand-in for Unity's coroutine types (no engine here): a stack of IEnumerators stepped by HostLoop once per frame.
using System;
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        object m_wait;
        float m_until;
        internal bool m_done;
        internal Coroutine(IEnumerator root) { m_root = root; m_stack.Push(root); }
        internal void Step()
        {
            while (m_stack.Count > 0 && !m_done)
            {
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; return; }
                if (m_done) return;
                if (!more) { m_stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { m_stack.Push(nested); continue; }
                m_wait = y;
                if (y is WaitForSeconds w) m_until = Time.time + w.m_Seconds;
                else if (y is WaitForSecondsRealtime r) m_until = Time.realtimeSinceStartup + r.waitTime;
                return;
            }
            m_done = true;
        }
        /// <summary>
        /// WaitForEndOfFrame, WaitForFixedUpdate and other objects fall to the last case and resume
        /// on the next Tick, not at the frame's end or a physics step as in Unity.
        /// </summary>
        bool Ready() => m_wait switch
        {
            WaitForSeconds _ => Time.time >= m_until,
            WaitForSecondsRealtime _ => Time.realtimeSinceStartup >= m_until,
            CustomYieldInstruction c => !c.keepWaiting,
            Coroutine c => c.m_done,
            AsyncOperation a => a.isDone,
            _ => true,
        };
        internal void Tick() { if (Ready()) Step(); }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting { get { if (m_until < 0) m_until = Time.realtimeSinceStartup + waitTime; if (Time.realtimeSinceStartup < m_until) return true; m_until = -1f; return false; } }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> m_p; public WaitUntil(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => !m_p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> m_p; public WaitWhile(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => m_p(); }
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Starts as done, so a yield on it resumes at once; in Unity isDone stays false until the
        /// operation finishes.
        /// </summary>
        public bool isDone { get; internal set; } = true;
    }
}
