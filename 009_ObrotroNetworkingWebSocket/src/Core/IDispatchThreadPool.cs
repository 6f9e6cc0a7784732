/*
 * Contract for a dispatch thread pool: start it, enqueue targets, inspect total and available
 * thread counts, print them, and get a TaskScheduler.
 */
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IDispatchThreadPool
    {
        bool Start();

        int TotalThreads { get; }
        int AvailableThreads { get; }

        string PrettyPrintThreads();

        void Enqueue(IDispatchThreadPoolTarget workItem);

        TaskScheduler TaskScheduler { get; }
    }
}
