/*
 * Separates the contracts for collecting data, sending data, and starting or stopping workers,
 * which report success as a bool.
 */
namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public interface ICollector
    {
        void CollectData();
    }

    public interface ISender
    {
        void SendData();
    }

    public interface IWorker
    {
        bool StartWorkers();

        bool StopWorkers();
    }
}
