// Stand-in for the Unity engine (coroutines and yield instructions): run by UnityEngine.EngineLoop on its fixed-step clock.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of the objects a coroutine can yield.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>Waits the given scaled seconds on the loop clock.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>Resumes after LateUpdate, at the end of the frame.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>Yield instruction that keeps the coroutine waiting while <see cref="keepWaiting"/> is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    /// <summary>Waits unscaled seconds (the loop's fixed-step clock, as Time.realtimeSinceStartup).</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double until = -1;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble + 1e-6 < until) return true;
                until = -1;
                return false;
            }
        }
    }

    /// <summary>Waits until the predicate is true.</summary>
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    /// <summary>Waits while the predicate is true.</summary>
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => predicate();
    }

    /// <summary>Operation that finishes later; coroutines yielding it wait for <see cref="isDone"/>.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }

        public float progress { get; protected internal set; }

        public bool allowSceneActivation { get; set; } = true;

        public int priority { get; set; }

        /// <summary>Raised when the operation ends; a handler added after the end runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value?.Invoke(this);
                else completedHandlers += value;
            }
            remove => completedHandlers -= value;
        }

        /// <summary>Marks the operation finished (progress 1) and raises <see cref="completed"/>.</summary>
        protected internal void MarkDone()
        {
            if (isDone) return;
            progress = 1f;
            isDone = true;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            handlers?.Invoke(this);
        }
    }

    /// <summary>A running coroutine: a stack of iterators (nested IEnumerators run in place) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitFor;
        private int yieldFrame;
        private double resumeTime;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }

        /// <summary>True when the coroutine waits for the end of the frame.</summary>
        internal bool WaitsForEndOfFrame => waitFor is WaitForEndOfFrame;

        /// <summary>Whether the coroutine may resume now (in the update phase, or the end-of-frame phase).</summary>
        internal bool Ready(bool endOfFramePhase)
        {
            if (done) return false;
            switch (waitFor)
            {
                case WaitForEndOfFrame _:
                    return endOfFramePhase && EngineLoop.FrameCount >= yieldFrame;
                case WaitForSeconds _:
                    return !endOfFramePhase && EngineLoop.FrameCount > yieldFrame && Time.timeAsDouble + 1e-6 >= resumeTime;
                case Coroutine c:
                    return !endOfFramePhase && c.done;
                case AsyncOperation op:
                    return !endOfFramePhase && op.isDone;
                default:
                    return !endOfFramePhase && EngineLoop.FrameCount > yieldFrame;
            }
        }

        /// <summary>Runs the coroutine to its next yield; returns false when it has finished.</summary>
        internal bool Step()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    break;
                }
                if (done) break;
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitFor = y;
                if (y is WaitForEndOfFrame) yieldFrame = EngineLoop.EndOfFrameTarget;
                else yieldFrame = EngineLoop.FrameCount;
                if (y is WaitForSeconds w) resumeTime = Time.timeAsDouble + w.seconds;
                return true;
            }
            stack.Clear();
            return false;
        }
    }
}
