using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    /// <summary>
    /// Raises each metric event to the handlers registered for its type.
    /// </summary>
    public interface ISemsMetricsPublisher
    {
        void Register<T>(EventHandler<T> handler) where T : EventArgs;

        void Unregister<T>(EventHandler<T> handler) where T : EventArgs;
    }
}
