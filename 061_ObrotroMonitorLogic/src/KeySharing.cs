using System.Diagnostics.CodeAnalysis;
using Obrotro.Fma.Sdk.Encryption;
using Obrotro.Fma.Sdk.ServiceCommon;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Holds the singleton instance of a secret manager.
    /// Used when FMA runs in legacy support mode, in which case there are no virtual sites
    /// in the system, so the one way of obtaining the virtual site is unavailable.
    /// </summary>
    public static class KeySharing
    {
        /// <summary>
        /// This points to the default, system-wide, virtual site.
        /// </summary>
        public static ISecretEncryptionManager SingleTenantInstance { get; set; }

        /// <summary>
        /// Get the encryption manager for the virtual site.
        /// </summary>
        /// <param name="monitorVirtualSiteContextBase">The virtual site context.</param>
        /// <returns>An instance of a secret encryption manager.</returns>
        public static ISecretEncryptionManager GetInstance(MonitorVirtualSiteContextBase monitorVirtualSiteContextBase = null)
        {
            // When virtual sites are running, each tenant carries its own encryption manager, so
            // the context passed in must not be null.
            if (VirtualSiteManager.Initialized)
            {
                return monitorVirtualSiteContextBase.SecretEncryptionManager;
            }
            else
            {
                // Without virtual sites the argument is ignored and the system-wide instance is
                // returned, which stays null until something assigns it.
                return SingleTenantInstance;
            }
        }
    }
}
