/*
 * Wraps an IWorker with an InvokerType tag, forwarding Execute and Stop to the worker's
 * StartWorkers and StopWorkers and passing back their bool results.
 */
namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public class Invoker
    {
        public IWorker Datascheduler { get; set; }

        public InvokerType InvokerType;

        public Invoker(IWorker datascheduler, InvokerType type)
        {
            Datascheduler = datascheduler;
            InvokerType = type;
        }

        public bool Execute()
        {
            return Datascheduler.StartWorkers();
        }

        public bool Stop()
        {
            return Datascheduler.StopWorkers();
        }
    }
}
