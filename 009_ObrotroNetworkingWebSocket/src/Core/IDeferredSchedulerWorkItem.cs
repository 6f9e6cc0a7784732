/*
 * Read-only view of a scheduled work item: its start time, its callback and argument, and its
 * current status.
 */
using System;
using System.Threading;

namespace Obrotro.Networking.WebSocket.Core;

public interface IDeferredSchedulerWorkItem
{
    DateTime StartTime { get; }

    WaitCallback CallBack { get; }

    object? Args { get; }

    DeferredSchedulerWorkItemStatus Status { get; }
}
