/*
 * Adds a list of VDA event payloads to the pipeline DataContainer, which is built from a pipeline
 * name and a provider name.
 */
using System.Collections.Generic;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands 
{
    public class VdaDataContainer : DataContainer
    {
        public VdaDataContainer(string dataPipelineName, string providerName) : base(dataPipelineName, providerName)
        {
        }

        public IList<VdaEventPayload> Payloads { get; set; }
    }
}
