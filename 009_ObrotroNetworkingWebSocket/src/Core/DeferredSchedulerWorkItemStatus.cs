/*
 * Lifecycle states of a deferred work item, with cancellation before or after activation.
 */
namespace Obrotro.Networking.WebSocket.Core;

public enum DeferredSchedulerWorkItemStatus
{
    Requested,
    Active,
    Invoked,
    CanceledAfterRequested,
    CanceledAfterActive,
}
