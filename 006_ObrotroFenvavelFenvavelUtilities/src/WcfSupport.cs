using System;
using Obrotro.Fma.Sdk.Utilities;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    /// <summary>
    /// This class automatically extracts the required information from Wcf Operation Context
    /// </summary>
    public class WcfSupport : IWcfSupport
    {
        /// <summary>
        /// Finds the caller's SecurityId - This will return null if the caller is not authenticated
        /// </summary>
        /// <returns></returns>
        public SecurityIdentifier FindCallerSecurityIdentifier(OperationContext operationContext)
        {
            // Stays null when the caller is anonymous or not authenticated.
            SecurityIdentifier callerSid = null;

            try
            {
                // Retrieve the WindowsIdentity object within our OperationContext
                WindowsIdentity windowsIdentity = operationContext.ServiceSecurityContext.WindowsIdentity;

                // If the caller has been authenticated
                if (windowsIdentity.IsAuthenticated)
                {
                    // Retrieve the identity of the user
                    callerSid = windowsIdentity.User;
                }
            }
            catch (NullReferenceException ex)
            {
                // If the client does not connect with authentication, then accessing the ServiceSecurityContext will throw a NullReferenceException
                Log.TraceErr("Error {0} when obtaining caller's Sid", ex);
            }

            // Return the security id
            return callerSid;
        }

        /// <summary>
        /// Finds the IP of the remote endpoint in the <see cref="OperationContext"/>.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public string FindClientIPAddress(OperationContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context", "context should not be null");
            }

            string result = null;

            // Check the IncomingMessageProperties for the remote endpoint key, to
            // discover the IP address of the client connecting to the service.
            // There is a case where a client can't connect remotely, e.g. agent on the same machine
            // So we check for the remote endpoint first, and not assume we always need to find it
            object remoteEndpointObj;
            // Some bindings supply no remote endpoint property, so its absence leads to a null
            // result rather than an error.
            if (context.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name,
                out remoteEndpointObj))
            {
                RemoteEndpointMessageProperty remoteEndpoint;
                remoteEndpoint = remoteEndpointObj as RemoteEndpointMessageProperty;
                if (remoteEndpoint != null)
                {
                    result = remoteEndpoint.Address;
                }
            }

            return result;
        }

        /// <summary>
        /// Finds a friendly formatted version of the client IP, which is useful for audit purposes.
        /// If the IP can't be found it will return "Unknown IP". 
        /// </summary>
        public string FindClientFriendlyIPAddress(OperationContext context)
        {
            // Find the client IP
            string actualIP = FindClientIPAddress(context);

            // Empty is treated the same as missing.
            if (string.IsNullOrEmpty(actualIP))
            {
                actualIP = "Unknown IP";
            }
            
            return actualIP; 
        }
    }
}
