namespace Obrotro.Euem.Sems.Plugins.Wmi
{
    /// <summary>
    /// Holds one instance of each metric class per session.
    /// </summary>
    public interface IWmiMetricRepository
    {
        T GetSessionMetric<T>(uint sessionId) where T : Obrotro_Euem, new();

        void UpdateSessionMetric(Obrotro_Euem metric);

        void PurgeSessionMetrics(uint sessionId);
    }
}
