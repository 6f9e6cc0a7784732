using System;
using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
using Obrotro.Fma.Sdk.Encryption;
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.ServiceCore;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
using Obrotro.Monitor.DataModel;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Holds parameters for the virtual site, aka. tenant.
    /// generated virtual site instance.
    /// </summary>
    public abstract class MonitorVirtualSiteContextBase : ServiceCoreVirtualSiteContext
    {
        #region Public API

        /// <summary>
        /// Broker client
        /// </summary>
        public object VirtualSiteBrokerClient { get; set; }

        /// <summary>
        /// The Polling queue to process zookeeper runs for the virtual site
        /// </summary>
        public object VirtualSitePollingQueue { get; set; }

        /// <summary>
        /// Monitor Peer updated user cache
        /// </summary>
        public object UserObjectsCache { get; set; }

        /// <summary>
        /// Obrotro cloud identity
        /// </summary>
        public object CloudIdentity { get; set; }

        /// <summary>
        /// Secondary DB Connection string
        /// </summary>
        public abstract string SecondaryDBConnectionString { get; set; }

        /// <summary>
        /// Get the monitor system configuration instance
        /// </summary>
        public abstract MonitorSystemConfiguration MonitorSystemConfiguration { get; }

        /// <summary>
        /// Gets a value indicating whether the connection string configuration is done or not.
        /// </summary>
        public abstract bool IsConnectionStringConfigured { get; }

        /// <summary>
        /// Get the instance for managing encryption/decryption.
        /// </summary>
        public ISecretEncryptionManager SecretEncryptionManager { get; set; }

        /// <summary>
        /// Backed by a thread-static field, so each thread sees its own value and a new thread
        /// starts at Guid.Empty until it sets one.
        /// </summary>
        public static Guid MonitorVirtualSiteId
        {
            // Returns Guid.Empty on any thread that has not set the ID, not the value set on
            // another thread.
            get { return _monitorVirtualSiteId; }
            set { _monitorVirtualSiteId = value; }
        }

        /// <summary>
        /// Gets SiteServicesLeaseStateManager Instance.
        /// </summary>
        public abstract VirtualSiteServicesLeaseStateManager SiteServicesLeaseStateManager { get; }
        #endregion Public API

        #region Protected API
        /// <summary>
        /// Creates a new virtual site context.
        /// </summary>
        /// <param name="virtualSiteDescriptor">The descriptor for the virtual site.</param>
        /// <param name="ism">InterServiceManager instance.</param>
        /// <param name="coreLogic">An instance of the core logic component for the service.</param>
        /// <param name="logic">An instance of the logic component for the service.</param>
        /// <param name="admin">An instance of the delegated admin component for the service.</param>
        protected MonitorVirtualSiteContextBase(IVirtualSiteDescriptor virtualSiteDescriptor, IInterServiceManager ism, IServiceCoreLogic coreLogic, ICommonCmdletsLogic logic, IDelegatedAdminProvider admin) : 
            base(virtualSiteDescriptor, ism, coreLogic, logic, admin)
        {
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Core logic is terminated only on an explicit dispose, not from a finalizer, because
            // it is a managed object that may already be collected.
            if (disposing)
            {
                CoreLogic.Terminate();
            }
            // The base dispose runs last so core logic is stopped while the base context it
            // depends on is still alive.
            base.Dispose(disposing);
        }

        #endregion Protected API

        /// <summary>
        /// Monitor Virtual Site ID
        /// </summary>
        [ThreadStatic]
        private static Guid _monitorVirtualSiteId = Guid.Empty;
    }
}
