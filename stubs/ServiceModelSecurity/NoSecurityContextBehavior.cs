// Stand-in for what .NET's WCF gives a service call made without transport or message security: no
// ServiceSecurityContext (OperationContext.ServiceSecurityContext is null). Mono's getter throws a
// NullReferenceException when the incoming message holds no security property; this service behavior (the
// configuration element "noSecurityContext") gives each such message an empty one, so the getter answers null as on
// .NET and a caller's identity comes only from what the call carries.
namespace Obrotro.Stubs.ServiceModelSecurity
{
    using System;
    using System.Collections.ObjectModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Security;

    public sealed class NoSecurityContextBehavior : BehaviorExtensionElement, IServiceBehavior, IDispatchMessageInspector
    {
        public override Type BehaviorType => typeof(NoSecurityContextBehavior);

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channel in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpoint in channel.Endpoints)
                {
                    endpoint.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            if (request.Properties.Security == null)
            {
                // Mono's property starts with the anonymous context, whose WindowsIdentity is not implemented there.
                request.Properties.Security = new SecurityMessageProperty { ServiceSecurityContext = null };
            }

            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        protected override object CreateBehavior() => this;
    }
}
