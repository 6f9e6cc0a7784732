using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// The shared task objects.
    /// </summary>
    public static class Tasks
    {
        /// <summary>
        /// Allows callers to avoid creating a new completed task. Equal to <see cref="Task.CompletedTask"/> in .NET 4.6, which is unavailable in .NET 4.5.
        /// </summary>
        public static readonly Task CompletedTask = Task.FromResult((object) null);
    }
}
