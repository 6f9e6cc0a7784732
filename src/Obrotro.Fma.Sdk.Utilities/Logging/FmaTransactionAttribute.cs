/*
 * Applied to a WCF service class, it acts as a service behavior. When the host opens, it adds one
 * FmaTransactionDispatchMessageInspector to every endpoint of every channel dispatcher, so each
 * incoming message passes through an inspector. The other two IServiceBehavior methods add nothing
 * and accept any description.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Service behavior that serves every call of the service under its FMA transaction id.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FmaTransactionAttribute : Attribute, IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // Runs when the host opens, once the dispatchers exist; each endpoint gets its own
            // inspector instance.
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                {
                    endpoint.DispatchRuntime.MessageInspectors.Add(new FmaTransactionDispatchMessageInspector());
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
