using System;
using System.Threading;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Keys of the data service rows that are keyed by their construction time: the local time,
    /// moved forward by a millisecond when needed so that each row has its own key.
    /// </summary>
    internal static class ServiceKeyTime
    {
        private static long lastTicks;

        internal static DateTime Next()
        {
            long now = DateTime.Now.Ticks;
            long last, next;
            do
            {
                last = Interlocked.Read(ref lastTicks);
                next = Math.Max(now, last + TimeSpan.TicksPerMillisecond);
            } while (Interlocked.CompareExchange(ref lastTicks, next, last) != last);
            return new DateTime(next, DateTimeKind.Local);
        }
    }
}
