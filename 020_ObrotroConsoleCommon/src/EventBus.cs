using System;
using System.Collections.Generic;
using Unity;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Implementation of a global event bus.  Allows us to decouple classes which care about knowing
    /// when things happen elsewhere in the program without knowing who talks about them.  We should
    /// be careful not to abuse this - the event bus holds strong references to its subscribers
    /// so subscribers must unsubscribe. The event bus can increase the complexity of programs
    /// as it can hide dependencies and control flow - try to use it only for the problems it is
    /// ideally suited for:
    /// 
    /// 1) Intercepting changes to widely used objects used by many parts of the system.  Example
    /// is intercepting a configuration change when the changed object is used by many UI windows
    /// 
    /// 2) Technical cross-cutting concerns - where you are dealing with a piece of data
    /// that is going to be used almost everywhere - example being the SecurityContext object.
    /// 
    /// 3) Classes which are obvious endpoints which need to either listen to or broadcast only one kind
    /// of event, and using the event bus would remove a lot of dependency chains in code,
    /// 
    /// 4) Notification is truly a fire-and-forget situation - error handling isn't required as a result
    /// of notification, broadcast only mode is a requirement, etc.    
    /// </summary>
    public class EventBus : CommonObject, IEventBus
    {
        #region Constructors

        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="container">Unity container</param>
        public EventBus(IUnityContainer container)
            : base(container)
        {
        }

        #endregion

        #region Fields

        /// <summary>
        /// Guards only the handler table; handlers are never invoked while it is held.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// The key is the type argument T, not the runtime type of args. A subscriber to a base
        /// args type does not receive broadcasts made with a derived T.
        /// </summary>
        private readonly IDictionary<object, object> _eventHandlers = new Dictionary<object, object>();

        #endregion

        #region IEventBus Members
        public void Subscribe<T>(EventHandler<T> handler) where T : EventArgs
        {
            lock (_lock)
            {
                object existingHandler;
                if (!_eventHandlers.TryGetValue(typeof(T), out existingHandler))
                {
                    _eventHandlers.Add(typeof(T), handler);
                    return;
                }

                // Delegates are immutable, so += builds a new combined delegate that must be
                // stored back. Subscribing the same handler twice makes it run twice.
                EventHandler<T> existingHandlerT = (EventHandler<T>)existingHandler;
                existingHandlerT += handler;
                _eventHandlers[typeof(T)] = existingHandlerT;
            }
        }

        public void Unsubscribe<T>(EventHandler<T> handler) where T : EventArgs
        {
            lock (_lock)
            {
                object existingHandler;
                if (!_eventHandlers.TryGetValue(typeof(T), out existingHandler))
                {
                    return;
                }

                EventHandler<T> existingHandlerT = (EventHandler<T>)existingHandler;
                // Removes only the last matching subscription. Removing a handler that was never
                // added leaves the entry unchanged.
                existingHandlerT -= handler;
                // The entry is dropped once it is empty, so Broadcast returns false again.
                if (existingHandlerT == null)
                {
                    _eventHandlers.Remove(typeof(T));
                    return;
                }

                _eventHandlers[typeof(T)] = existingHandlerT;
            }
        }

        /// <summary>
        /// Returns false when nothing is subscribed for T. Handlers run on the calling thread, and
        /// one that throws stops the rest and passes the exception to the caller.
        /// </summary>
        public bool Broadcast<T>(object sender, T args) where T : EventArgs
        {
            TraceMsg("EventBus.Broadcast({0}, {1})", sender, args);

            // Find out what the subscribers are
            object handlerForT;
            lock (_lock)
            {
                // The delegate is read under the lock and invoked outside it. Handlers may
                // subscribe or unsubscribe, and those changes apply from the next broadcast.
                if (!_eventHandlers.TryGetValue(typeof(T), out handlerForT))
                {
                    return false;
                }
            }

            // Broadcast if there are subscribers
            ((EventHandler<T>)handlerForT)(sender, args);
            return true;
        }

        #endregion
    }
}
