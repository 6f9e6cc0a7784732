/*
 * Produces a sequence of time intervals bounded by initial and maximum values; Reset restarts the
 * sequence.
 */
using System;

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IIntervalSequencer
    {
        TimeSpan InitialInterval { get; set; }
        TimeSpan MaxInterval { get; set; }

        void Reset();

        bool IsReset { get; }

        TimeSpan GetNext();
    }
}
