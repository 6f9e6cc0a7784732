/*
 * Minimal metadata contract: each entry carries only a settable Timestamp.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Interface
{
    public interface IMachineMetadata
    {
        DateTime Timestamp { get; set; }
    }
}
