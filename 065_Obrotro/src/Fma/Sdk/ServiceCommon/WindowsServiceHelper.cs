namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Text;

    /// <summary>
    /// Provides methods to work with windows service.
    /// </summary>
    public static class WindowsServiceHelper
    {
        /// <summary>
        /// Stops and starts the given service.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        /// <param name="serviceDisplayName">Service Display name.</param>
        /// <param name="restart">Value indicating whether the service should be restarted.</param>
        /// <param name="statusMessage">Status message.</param>
        public static void StopStartService(
            string serviceName,
            string serviceDisplayName,
            bool restart,
            Action<string> statusMessage)
        {
            // Both the stop wait and the start wait use this two-minute limit; WaitForStatus
            // throws a System.ServiceProcess.TimeoutException when it runs out.
            var timeout = new TimeSpan(0, 2, 0);

            using (ServiceController service = new ServiceController(serviceName))
            {
                // check whether service is running
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    statusMessage(Resource.PIPCStoppingService(serviceDisplayName));
                    // Calling Stop while a stop is already pending can throw, so only the wait
                    // runs in that case.
                    if (service.Status != ServiceControllerStatus.StopPending)
                    {
                        service.Stop();
                    }

                    // This waits for StopPending as well as Running, so the service is stopped
                    // before any restart.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }

                // When restart is false the method only stops the service, and it does nothing to
                // a service that is already stopped.
                if (restart)
                {
                    statusMessage(Resource.PIPCStartingService(serviceDisplayName));
                    // Start runs after the stop wait has finished, because the service control
                    // manager rejects a start while a stop is still pending.
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
            }
        }

        /// <summary>
        /// Generates a hash-based SID from the service name, the byte representation of which can be used as the windows user identity.
        /// </summary>
        /// <remarks>Hash-based SIDs differ from account SIDs in that their first sub-authority is
        /// SECURITY_SERVICE_ID_RID (0x50),
        /// their second sub-authority is SECURITY_SERVICE_ID_BASE_RID (0x00000000),
        /// and the next five sub-authorities create a SHA-1 hash of the Unicode (UTF-16, little-endian) representation of an UPPERCASE service name (no NUL terminator).</remarks>
        /// <param name="serviceName">Service name.</param>
        /// <returns>SID built from the service name.</returns>
        public static SecurityIdentifier ComputeSid(string serviceName)
        {
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                // The hashing algorithm is documented here:
                // https://msdn.microsoft.com/en-us/library/windows/desktop/ms684287.aspx
                // It appears that they've changed the service name to all uppercase and then taken the Unicode representation of the string
                // and applied SHA-1 to the bytes. See the "Examples" section at the end of the document linked above.

                // The service SID is in two parts: the domain and relative ID (RID).
                // The domain portion is static:
                // - S-1, indicates the text format for printing the SDDL
                // - 5 is the SECURITY_NT_AUTHORITY
                // - 80 is SECURITY_SERVICE_ID_BASE_RID
                byte[] domainPrefix = { 1, 6, 0, 0, 0, 0, 0, 5, 0x50, 0, 0, 0 };

                // The RID portion is SECURITY_SERVICE_ID_RID (50) followed by the SHA-1 hash of the service name.
                byte[] serviceNameRid = sha1.ComputeHash(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));
                // SHA-1 gives 20 bytes, which make the five remaining 4-byte sub-authorities, so
                // the buffer is 32 bytes and matches the count of six.
                var sidBytes = domainPrefix.Concat(serviceNameRid);
                // The service name is upper-cased with the invariant culture, so names that differ
                // only in case give the same SID.
                return new SecurityIdentifier(sidBytes.ToArray(), 0);
            }
        }
    }
}
