/*
 * Contract exposing whether the session is active, plus events for DAL start, stop (with abort
 * flag) and heartbeat.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;

    public interface ISqlSession {
        bool IsActive { get; }

        event EventHandler<EventArgs> DalStarted;

        event EventHandler<DalStoppedEventArgs> DalStopped;

        event EventHandler<EventArgs> DalHeartbeat;
    }
}
