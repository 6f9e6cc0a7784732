/*
 * Plugs into WCF as the service's authorization manager, so CheckAccessCore runs for each incoming
 * call. A call passes only when its caller's SID equals some controller's ControllerSid; every
 * refusal is reported to the handler with the caller's SID, account name and remote address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>Admits the calls of the site's controllers only, by the caller's Windows SID.</summary>
    public class ControllerAuthorizationManager : ServiceAuthorizationManager
    {
        private readonly IList<FarmController> controllers;
        private readonly UnauthorizedUserHandler unauthorizedUserHandler;

        public ControllerAuthorizationManager(IList<FarmController> controllers, UnauthorizedUserHandler unauthorizedUserHandler)
        {
            // A null list becomes empty, so every call is then refused instead of throwing.
            this.controllers = controllers ?? new List<FarmController>();
            this.unauthorizedUserHandler = unauthorizedUserHandler;
        }

        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            WindowsIdentity identity = operationContext.ServiceSecurityContext?.WindowsIdentity;
            // An anonymous or unauthenticated identity yields no SID, and so matches no
            // controller.
            SecurityIdentifier caller = identity != null && identity.IsAuthenticated ? identity.User : null;
            if (caller != null && controllers.Any(c => caller.Equals(c.ControllerSid)))
            {
                return true;
            }
            object endpoint;
            // TryGetValue leaves endpoint null when the remote endpoint property is absent, and
            // the report then carries a null address.
            operationContext.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out endpoint);
            // The handler is optional, and any of the three reported values may be null.
            unauthorizedUserHandler?.Invoke(caller?.Value, identity?.Name, (endpoint as RemoteEndpointMessageProperty)?.Address);
            return false;
        }
    }
}
