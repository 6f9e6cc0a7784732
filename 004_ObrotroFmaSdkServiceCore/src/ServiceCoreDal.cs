/*
 * Abstract data-access base that adds SQL context handling, common cmdlet setup and secret
 * encryption to ServiceCoreDalBase. Initialize builds one SqlContext and shares it with the base
 * class's common cmdlets. Connect, ServiceUniqueIdentifier and both CreateSiteServiceManager
 * overloads read that context, so Initialize must run first. InitializeEncryptionManager
 * separately sets up the encryption manager and a PeerKeyManager that follows connection changes
 * and membership resets.
 */
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Security;

    using Obrotro.Fma.Sdk.Dal;
    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.Encryption;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.ServiceCore.Common;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.ServiceCore.KeySharing;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.SiteServices;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    [SuppressMessage("DcppKey", "ST101:Method names must match declared names", Justification = "Cannot have same name match as base class DAL.")]
    public abstract class ServiceCoreDal : ServiceCoreDalBase, IServiceCoreDal, IKeySharingDal, ISiteServicesDal
    {
        private ISqlContext sqlContext;
        private bool disposed = false;
        private ISecretEncryptionManager encryptionManager;
        private IPeerKeyManager peerKeyManager;

        public int ServiceUniqueIdentifier
        {
            get { return this.sqlContext.ServiceUniqueIdentifier; }
        }

        public void Initialize(
            SiteDataStoreConnection siteConnection,
            ISchemaProvider schemaProvider,
            IInterServiceManager inIsm,
            IDelegatedAdminProvider delegatedAdminProvider,
            IFmaLog inLogger,
            IFmaLog inCommonCmdletsLogger,
            IFmaLog inDalLog)
        {
            // The SqlContext receives this DAL itself. The field is set before the base class
            // receives the same instance for its common cmdlets.
            var sqlContext = new SqlContext(siteConnection, this, schemaProvider, inIsm, delegatedAdminProvider, inLogger, inDalLog);
            this.sqlContext = sqlContext;
            base.InitializeCommonCmdlets(sqlContext, inCommonCmdletsLogger, inDalLog);
        }

        /// <summary>
        /// Fills the remaining dependencies from TypeResolver and the Base, Cmdlet and Dal loggers.
        /// </summary>
        public void Initialize(
            SiteDataStoreConnection siteConnection,
            ISchemaProvider schemaProvider)
        {
            this.Initialize(
                siteConnection,
                schemaProvider,
                TypeResolver<IInterServiceManager>.Instance,
                TypeResolver<IDelegatedAdminProvider>.Instance,
                Loggers.Base,
                Loggers.Cmdlet,
                Loggers.Dal);
        }

        public void Connect()
        {
            this.sqlContext.Connect();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only the disposing path releases anything, and each field is cleared after its
            // Dispose. The encryption manager is not disposed here.
            if (!this.disposed && disposing)
            {
                if (this.sqlContext != null)
                {
                    this.sqlContext.Dispose();
                    this.sqlContext = null;
                }

                if (this.peerKeyManager != null)
                {
                    this.peerKeyManager.Dispose();
                    this.peerKeyManager = null;
                }

                this.disposed = true;
            }
        }

        public void InitializeEncryptionManager(
            SiteDataStoreConnection siteConnection,
            ISecretEncryptionManager secretEncryptionManager)
        {
            // A null manager throws before the peer key manager is created or any handler
            // subscribes.
            this.encryptionManager = secretEncryptionManager ?? throw new ArgumentNullException(nameof(secretEncryptionManager));

            this.peerKeyManager = new PeerKeyManager(this.encryptionManager);
            // A sender that is not a DataStoreConnection becomes null, and UpdatePeerKeyManager
            // ignores it.
            siteConnection.ConnectionChanged += (s, e) => { this.UpdatePeerKeyManager(s as DataStoreConnection); };
            this.ServiceGroupMembershipReset += (s, e) => { this.CheckForPeerKeyUpdates(); };
        }

        private void UpdatePeerKeyManager(DataStoreConnection connection)
        {
            if (connection != null)
            {
                // A non-empty connection string recreates the manager if an earlier empty string
                // dropped it, then initializes it. An empty string disposes and clears the
                // manager, so CheckForPeerKeyUpdates does nothing until a connection string is set
                // again.
                if (!string.IsNullOrEmpty(connection.ConnectionString))
                {
                    if (this.peerKeyManager == null)
                    {
                        this.peerKeyManager = new PeerKeyManager(this.encryptionManager);
                    }

                    this.peerKeyManager.Initialize();
                }
                else
                {
                    this.peerKeyManager?.Dispose();
                    this.peerKeyManager = null;
                }
            }
        }

        private void CheckForPeerKeyUpdates()
        {
            this.peerKeyManager?.CheckForPeerKeys();
        }

        /// <summary>
        /// Returns the manager's encrypted bytes as Base64. DecryptSecret reverses this and
        /// requires its argument to be that Base64 string. Both need InitializeEncryptionManager to
        /// have run.
        /// </summary>
        protected string EncryptSecret(SecureString secureString) =>
            Convert.ToBase64String(this.encryptionManager.EncryptSecret(secureString));

        protected SecureString DecryptSecret(object cipherText) =>
            this.encryptionManager.DecryptSecret(Convert.FromBase64String((string)cipherText));

        /// <summary>
        /// Without an id, VirtualSiteContext.SingleVirtualSiteId is used.
        /// </summary>
        public ISiteServiceManager CreateSiteServiceManager()
            => this.sqlContext.CreateSiteServiceManager(VirtualSiteContext.SingleVirtualSiteId);

        public ISiteServiceManager CreateSiteServiceManager(Guid virtualSiteId)
            => this.sqlContext.CreateSiteServiceManager(virtualSiteId);
    }
}
