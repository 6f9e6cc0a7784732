using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Instrumentation;

namespace Obrotro.Euem.Sems.Plugins.Wmi
{
    /// <summary>
    /// Keeps each session's metric instances and publishes them in WMI, where consumers query them by SessionID.
    /// </summary>
    public class WmiMetricRepository : IWmiMetricRepository
    {
        private readonly Dictionary<Tuple<Type, uint>, Obrotro_Euem> metrics = new Dictionary<Tuple<Type, uint>, Obrotro_Euem>();

        /// <summary>
        /// The session's instance of the class, a new one (not yet published) when the session has none.
        /// </summary>
        public T GetSessionMetric<T>(uint sessionId) where T : Obrotro_Euem, new()
        {
            lock (this.metrics)
            {
                Obrotro_Euem metric;
                return this.metrics.TryGetValue(Tuple.Create(typeof(T), sessionId), out metric)
                    ? (T)metric
                    : new T { SessionID = sessionId };
            }
        }

        /// <summary>
        /// Publishes the instance, which takes the place of the session's earlier one.
        /// </summary>
        public void UpdateSessionMetric(Obrotro_Euem metric)
        {
            lock (this.metrics)
            {
                var key = Tuple.Create(metric.GetType(), metric.SessionID);
                Obrotro_Euem old;
                if (this.metrics.TryGetValue(key, out old) && old != metric)
                {
                    Instrumentation.Revoke(old);
                }

                this.metrics[key] = metric;
                Instrumentation.Publish(metric);
            }
        }

        public void PurgeSessionMetrics(uint sessionId)
        {
            lock (this.metrics)
            {
                foreach (var key in this.metrics.Keys.Where(k => k.Item2 == sessionId).ToList())
                {
                    Instrumentation.Revoke(this.metrics[key]);
                    this.metrics.Remove(key);
                }
            }
        }
    }
}
