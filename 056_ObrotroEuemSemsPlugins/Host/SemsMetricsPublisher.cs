// The SEMS service's publisher, as the example host needs it: plug-ins register a handler per metric event type,
// and Raise hands each event to the handlers of its type.
using System;
using System.Collections.Generic;
using Obrotro.Euem.Sems.Library.MetricsPublishing;

namespace Obrotro.Euem.Sems.Host
{
    public class SemsMetricsPublisher : ISemsMetricsPublisher
    {
        readonly Dictionary<Type, Delegate> handlers = new Dictionary<Type, Delegate>();

        public void Register<T>(EventHandler<T> handler) where T : EventArgs
        {
            lock (handlers)
                handlers[typeof(T)] = Delegate.Combine(Handler(typeof(T)), handler);
        }

        public void Unregister<T>(EventHandler<T> handler) where T : EventArgs
        {
            lock (handlers)
                handlers[typeof(T)] = Delegate.Remove(Handler(typeof(T)), handler);
        }

        public void Raise(EventArgs e)
        {
            Delegate handler;
            lock (handlers)
                handler = Handler(e.GetType());
            handler?.DynamicInvoke(this, e);
        }

        Delegate Handler(Type type)
        {
            Delegate handler;
            return handlers.TryGetValue(type, out handler) ? handler : null;
        }
    }
}
