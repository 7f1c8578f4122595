/*
 * Drives a wrapped enumerator through a stack. Yielded enumerators are pushed and run inline, and
 * anything else, including a CustomYieldInstruction, is handed out as Current. Around every inner
 * MoveNext and Dispose, the scope value is set to the captured attack and then restored to what it
 * was before, even on an exception. The advancing and disposeRequested flags let Dispose be called
 * from inside a step without tearing down the stack while it is still in use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;

namespace Bradaza.Heroes.R31 {
    /// <summary>
    /// Runs a source attack timeline with its captured attack in scope for every
    /// step and every disposal. Nested enumerators are flattened, and a disposal
    /// requested during a step is finished once that step returns.
    /// </summary>
    internal sealed class BradazaSourceTimelineR76212 : IEnumerator, IDisposable {
        private readonly BradazaSourceAttackR76212 attack;
        /// <summary>
        /// These delegates read and write the scope slot. They are called in pairs around each
        /// inner step and disposal.
        /// </summary>
        private readonly Func<BradazaSourceAttackR76212?> get;
        private readonly Action<BradazaSourceAttackR76212?> set;
        public object Current { get; private set; }
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private bool advancing;
        private bool disposeRequested;

        public BradazaSourceTimelineR76212(IEnumerator timeline,
                                         BradazaSourceAttackR76212 capturedAttack,
                                         Func<BradazaSourceAttackR76212?> readScope,
                                         Action<BradazaSourceAttackR76212?> writeScope) {
            if (timeline == null) throw new ArgumentNullException(nameof(timeline));
            attack = capturedAttack;
            get = readScope;
            set = writeScope;
            stack.Push(timeline);
        }

        public bool MoveNext() {
            advancing = true;
            try {
                while (stack.Count > 0) {
                    IEnumerator timeline = stack.Peek();
                    bool moved;
                    object yielded;
                    // Saving the prior value lets nested or overlapping timelines restore each
                    // other's scope. For example, a prior value of null becomes the attack for the
                    // step, then null again afterwards.
                    var prior = get();
                    set(attack);
                    try {
                        moved = timeline.MoveNext();
                        yielded = moved ? timeline.Current : null;
                    } finally {
                        set(prior);
                    }
                    // Dispose was requested during this step; finish it now.
                    if (disposeRequested) {
                        advancing = false;
                        Dispose(); return false;
                    }
                    // A finished enumerator is popped and disposed, and the loop resumes its
                    // parent in the same call with no extra frame.
                    if (!moved) {
                        DisposeTimeline(stack.Pop());
                        continue;
                    }
                    if (yielded is IEnumerator nested
                        && !(yielded is UnityEngine.CustomYieldInstruction)) {
                        stack.Push(nested);
                        continue;
                    }
                    Current = yielded;
                    return true;
                }
                // An empty stack means the whole timeline is done. It also makes any MoveNext
                // after Dispose return false.
                Current = null; return false;
            } catch {
                advancing = false;
                try { Dispose(); } catch { }
                throw;
            } finally {
                advancing = false;
            }
        }

        private void DisposeTimeline(IEnumerator timeline) {
            var disposable = timeline as IDisposable;
            if (disposable == null) return;
            var prior = get(); set(attack);
            try { disposable.Dispose(); } finally { set(prior); }
        }

        public void Dispose() {
            disposeRequested = true;
            // While a step is running, this only marks the request. MoveNext completes it after
            // the step returns.
            if (advancing) return;
            Exception first = null;
            // Every remaining enumerator is disposed from top to bottom. Only the first failure is
            // rethrown, after all have been tried, and later ones are lost.
            while (stack.Count > 0) {
                try { DisposeTimeline(stack.Pop()); }
                catch (Exception e) { if (first == null) first = e; }
            }
            Current = null;
            if (first != null) throw first;
        }

        /// <summary>
        /// A flattened, partly consumed timeline cannot be restarted.
        /// </summary>
        public void Reset() => throw new NotSupportedException();
    }
}
