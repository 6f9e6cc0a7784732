using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Used to cancel/stop a piece-of-work.
    /// </summary>
    public sealed class Canceller : ObjectWithPropertyBag, IDisposable
    {
        /// <summary>
        /// Signalled on Cancel and cleared on Reset, so callers can wait on WaitHandle as well as
        /// polling Canceled.
        /// </summary>
        private readonly ManualResetEvent _cancelledEvent = new ManualResetEvent(false);
        private readonly object _cancellationLock = new object();
        /// <summary>
        /// Callbacks run in reverse order of registration because each is added at the front.
        /// </summary>
        private readonly LinkedList<Action> _cancellationCallbacks = new LinkedList<Action>();

        /// <summary>
        /// Create a Canceller object
        /// </summary>
        /// <param name="canCancel">Defaults to true.  Set to false to create a Canceller that cannot be cancelled.  Then CanCancel = false, Canceled = false and calling Cancel() will have no effect if CanCancel == false</param>
        public Canceller(bool canCancel = true)
        {
            this.CanCancel = canCancel;
        }

        /// <summary>
        /// Gets the underlying wait handle.
        /// </summary>
        public WaitHandle WaitHandle { get { return _cancelledEvent; } }

        /// <summary>
        /// Gets - whether this Canceller was created with the ability to request cancellation
        /// </summary>
        public bool CanCancel
        {
            [DebuggerStepThrough]
            get { return this.PropertyBag.GetAuto<bool>(); }
            set { this.PropertyBag.SetAuto<bool>(value); }
        }

        /// <summary>
        /// Gets - whether a cancellation request has been made or not.
        /// </summary>
        public bool Canceled
        {
            [DebuggerStepThrough]
            get { return this.PropertyBag.GetAuto<bool>(); }
            private set { this.PropertyBag.SetAuto<bool>(value); }
        }

        /// <summary>
        /// Requests cancellation.
        /// </summary>
        public void Cancel()
        {
            // The lock makes the flag, the event and the callback list change together, so a
            // Register racing with Cancel either gets queued and run or runs at once, never
            // neither.
            lock (_cancellationLock)
            {
                if (this.CanCancel)
                {
                    this.Canceled = true;
                    _cancelledEvent.Set();
                    // The lock is re-entrant for this thread, so this nested lock is allowed; any
                    // callback exceptions surface from Cancel as one aggregate.
                    CallRegisteredFunctions();
                }
            }
        }

        /// <summary>
        /// Reset this object to its initial cancellation state.
        /// </summary>
        public void Reset()
        {
            // Reset does not restore callbacks already run; they must be registered again.
            lock (_cancellationLock)
            {
                if (this.Canceled)
                {
                    this.Canceled = false;
                    this._cancelledEvent.Reset();
                }
            }
        }

        /// <summary>
        /// Registers a function to call when this Canceller is cancelled.
        /// </summary>
        public IDisposable Register(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            lock (_cancellationLock)
            {
                if (!this.Canceled)
                {
                    // The nomenclature of the LinkedList is unhelpful here.
                    // We GetCurrentNode so that in the future, the appropriate
                    // position can be quickly found to remove the item.
                    // Without this, everytime we want to remove an item, we need
                    // to go through the entire LinkedList to find it again.
                    return new CancellerCallbackDisposer(this, _cancellationCallbacks.AddFirst(action));
                }
            }

            // Already cancelled: the action runs at once on the caller's thread, outside the lock,
            // and nothing remains to unregister.
            action.Invoke();
            return new NullDisposable();
        }

        public void Dispose()
        {
            // Waiting on WaitHandle after Dispose fails, since the event is closed.
            _cancelledEvent.Close();
        }

        private void CallRegisteredFunctions()
        {
            Action[] callbacks;
            IList<Exception> exceptions;

            lock (_cancellationLock)
            {
                // Copies and clears under the lock, then runs outside it, so each callback runs
                // once and a callback may register or dispose without touching the list mid-loop.
                callbacks = _cancellationCallbacks.ToArray();
                _cancellationCallbacks.Clear();
            }

            exceptions = new List<Exception>();
            // Every callback runs even if earlier ones throw; all failures are gathered and thrown
            // together.
            foreach (var callback in callbacks)
            {
                try
                {
                    callback.Invoke();
                }
                catch (Exception exception)
                {
                    exceptions.Add(exception);
                }
            }

            if (exceptions.Count > 0)
            {
                throw new ObrotroAggregateException("One or cancellation callbacks threw an error", exceptions);
            }
        }

        private void RemoveCallback(LinkedListNode<Action> item)
        {
            lock (_cancellationLock)
            {
                // A node already removed, or cleared by cancellation, has no list, so disposing
                // twice or after Cancel does nothing.
                if (item.List != null)
                {
                    _cancellationCallbacks.Remove(item);
                }
            }
        }

        private class CancellerCallbackDisposer : IDisposable
        {
            private readonly LinkedListNode<Action> _callbackNode;
            private readonly Canceller _owner;

            public CancellerCallbackDisposer(Canceller owner, LinkedListNode<Action> callbackNode)
            {
                _owner = owner;
                _callbackNode = callbackNode;
            }

            public void Dispose()
            {
                _owner.RemoveCallback(_callbackNode);
            }
        }

        private class NullDisposable : IDisposable
        {
            public void Dispose()
            {
                //no-op
            }
        }
    }
}
