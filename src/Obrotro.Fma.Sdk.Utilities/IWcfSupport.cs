using System.Security.Principal;
using System.ServiceModel;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>Caller details of a WCF operation (implemented by part 006's WcfSupport).</summary>
    public interface IWcfSupport
    {
        SecurityIdentifier FindCallerSecurityIdentifier(OperationContext operationContext);

        string FindClientIPAddress(OperationContext context);

        string FindClientFriendlyIPAddress(OperationContext context);
    }
}
