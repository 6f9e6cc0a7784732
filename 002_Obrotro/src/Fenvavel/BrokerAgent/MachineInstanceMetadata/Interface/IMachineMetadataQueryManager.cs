/*
 * Declares starting metadata queries and a wait-and-get call returning IMachineMetadata keyed by
 * string; disposable.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Interface
{
    public interface IMachineMetadataQueryManager : IDisposable
    {
        void StartMachineMetadataQueries();
        IDictionary<string, IMachineMetadata> WaitAndGetMachineMetadata();
    }
}
