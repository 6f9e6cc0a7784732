namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.CodeDom.Compiler;
    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.Encryption;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.ServiceCore.Common;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.SiteServices;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    
    /// <summary>
    /// The data access layer wrapper base class.
    /// </summary>
    public abstract class DalWrapper : CommonCmdlets.DalWrapper, IDalWrapper
    {
        /// <summary>
        /// The data access layer.
        /// </summary>
        private readonly IServiceCoreDal dal;

        /// <summary>
        /// Boolean indicating if this instance has been disposed.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Initializes a new instance of the DalWrapper class with IDals passed from DalWrapperFactory
        /// </summary>
        /// <param name="inSCDal">The service core dal</param>
        /// <param name="inCCDal">The common cmdlets dal</param>
        protected DalWrapper(IServiceCoreDal inSCDal, ICommonCmdletsDal inCCDal)
            : base(inCCDal)
        {
            this.dal = inSCDal;
        }

        /// <summary>
        /// Initializes a new instance of the DalWrapper class.
        /// </summary>
        protected DalWrapper()
        {
            this.dal = TypeResolver<IServiceCoreDal>.Instance;
        }

        /// <summary>
        /// Gets the service unique identifier.
        /// </summary>
        public int ServiceUniqueIdentifier
        {
            get
            {
                return ((ISqlDataStore)this.dal).ServiceUniqueIdentifier;
            }
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// The initialize function.
        /// </summary>
        /// <param name="siteConnection">The site connection.</param>
        /// <param name="schemaProvider">The schema provider.</param>
        /// <param name="inIsm">The inter-service manager.</param>
        /// <param name="delegatedAdminProvider">The delegated admin provider.</param>
        /// <param name="inLogger">The instance of logger to be used for service core functionality.</param>
        /// <param name="inCommonCmdletsLogger">The instance of logger to be used for commoncmdlets functionality.</param>
        /// <param name="inDalLog">The instance of logger to be used by the dal.</param>
        public void Initialize(SiteDataStoreConnection siteConnection, ISchemaProvider schemaProvider, IInterServiceManager inIsm, IDelegatedAdminProvider delegatedAdminProvider, IFmaLog inLogger, IFmaLog inCommonCmdletsLogger, IFmaLog inDalLog)
        {
            ((ISqlDataStore)this.dal).Initialize(siteConnection, schemaProvider, inIsm, delegatedAdminProvider, inLogger, inCommonCmdletsLogger, inDalLog);
        }

        /// <summary>
        /// The initialize function.
        /// </summary>
        /// <param name="siteConnection">The site connection.</param>
        /// <param name="schemaProvider">The schema provider.</param>
        public void Initialize(SiteDataStoreConnection siteConnection, ISchemaProvider schemaProvider)
        {
            this.Initialize(siteConnection, schemaProvider, TypeResolver<IInterServiceManager>.Instance, TypeResolver<IDelegatedAdminProvider>.Instance, Loggers.Base, Loggers.Cmdlet, Loggers.Dal);
        }

        /// <summary>
        /// Initialializes the connection
        /// </summary>
        public void Connect()
        {
            ((ISqlDataStore)this.dal).Connect();
        }

        /// <summary>
        /// initializes encryption manager
        /// </summary>
        /// <param name="siteConnection">
        /// site connection
        /// </param>
        /// <param name="secretEncryptionManager">
        /// The secret Encryption Manager.
        /// </param>
        public void InitializeEncryptionManager(SiteDataStoreConnection siteConnection, ISecretEncryptionManager secretEncryptionManager)
        {
            ((IKeySharingDal)this.dal).InitializeEncryptionManager(siteConnection, secretEncryptionManager);
        }

        /// <summary>
        /// Create site service manager.
        /// </summary>
        /// <returns>Service manager.</returns>
        public ISiteServiceManager CreateSiteServiceManager()
        {
            return this.dal.CreateSiteServiceManager();
        }
        
        /// <summary>
        /// Create site service manager with virtual site id set.
        /// </summary>
        /// <param name="virtualSiteId">The virtual site id.</param>
        /// <returns>Service manager.</returns>
        public ISiteServiceManager CreateSiteServiceManager(Guid virtualSiteId)
        {
            return this.dal.CreateSiteServiceManager(virtualSiteId);
        }
        
        /// <summary>
        /// Disposes the wrapper and the dal if disposing is true
        /// </summary>
        /// <param name="disposing">Indicates whether the wrapper and the dal should be disposed</param>
        private void Dispose(bool disposing)
        {
            if (!this.disposed & disposing)
            {
                this.dal.Dispose();
                this.disposed = true;
            }
        }

#region Generated wrappers
        /// <summary>
        /// The VersionGetCurrentDBSchemaVersion function.
        /// </summary>
        /// <param name="returnRecord">The return code.</param>
        /// <param name="version">Output parameter defining version</param>
        /// <returns>Return code as documented by the stored procedure</returns>
        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode VersionGetCurrentDBSchemaVersion(out ReturnRecord returnRecord, out Version version)
        {
            returnRecord = null;
            Version version__local = null;
            SqlReturnCode result = this.InvokeDalWithErrorHandling(
                    ref returnRecord,
                    () => this.dal.VersionGetCurrentDBSchemaVersion(out version__local),
                    SqlReturnCode.Success);
            version = version__local;
            return result;
        }

        /// <summary>
        /// IsDatabaseUpdateInProgress
        /// </summary>
        /// <param name="returnRecord">
        /// The return record
        /// </param>
        /// <returns>
        /// Returns if the database update is on progress or not
        /// </returns>
        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual bool IsDatabaseUpdateInProgress(out ReturnRecord returnRecord)
        {   returnRecord = null;
            return this.InvokeDalWithErrorHandling(
                ref returnRecord,
                () => this.dal.IsDatabaseUpdateInProgress(),
                false);
        }

        /// <summary>
        /// The ServiceStart function.
        /// </summary>
        /// <param name="returnRecord">The return code.</param>
        /// <param name="serviceHostId">The service host.</param>
        /// <param name="operatingSystemType">The operating system type.</param>
        /// <param name="operatingSystemVersion">The operating system version.</param>
        /// <param name="serviceVersion">The service version.</param>
        /// <param name="dnsName">The DNS name of the service.</param>
        /// <param name="samName">The SAM name of the service.</param>
        /// <returns>Return code as documented by the stored procedure</returns>
        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual int ServiceStart(out ReturnRecord returnRecord, System.Guid serviceHostId, string operatingSystemType, string operatingSystemVersion, string serviceVersion, string dnsName, string samName)
        {   returnRecord = null;
            return this.InvokeDalWithErrorHandling(
                ref returnRecord,
                () => this.dal.ServiceStart(serviceHostId, operatingSystemType, operatingSystemVersion, serviceVersion, dnsName, samName),
                0);
        }

        /// <summary>
        /// The ServiceStop function.
        /// </summary>
        /// <param name="returnRecord">The return code.</param>
        /// <param name="serviceUniqueIdentifier">The service unique identifier.</param>
        /// <returns>Return code as documented by the stored procedure</returns>
        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceStop(out ReturnRecord returnRecord, int serviceUniqueIdentifier)
        {   returnRecord = null;
            return this.InvokeDalWithErrorHandling(
                ref returnRecord,
                () => this.dal.ServiceStop(serviceUniqueIdentifier),
                SqlReturnCode.Success);
        }

        /// <summary>
        /// The ServiceStartAutoEnroll function.
        /// </summary>
        /// <param name="returnRecord">The return code.</param>
        /// <param name="serviceHostId">The service host.</param>
        /// <param name="operatingSystemType">The operating system type.</param>
        /// <param name="operatingSystemVersion">The operating system version.</param>
        /// <param name="serviceVersion">The service version.</param>
        /// <param name="dnsName">The DNS name of the service.</param>
        /// <param name="samName">The SAM name of the service.</param>
        /// <param name="databaseUserName">The account name to map to the service</param>
        /// <param name="controllerSid">The sid of the account</param>
        /// <returns>Return code as documented by the stored procedure</returns>
        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual int ServiceStartAutoEnroll(out ReturnRecord returnRecord, System.Guid serviceHostId, string operatingSystemType, string operatingSystemVersion, string serviceVersion, string dnsName, string samName, string databaseUserName, string controllerSid)
        {   returnRecord = null;
            return this.InvokeDalWithErrorHandling(
                ref returnRecord,
                () => this.dal.ServiceStartAutoEnroll(serviceHostId, operatingSystemType, operatingSystemVersion, serviceVersion, dnsName, samName, databaseUserName, controllerSid),
                0);
        }

        /// <summary>
        /// The ServiceStopAutoEnroll function.
        /// </summary>
        /// <param name="returnRecord">The return code.</param>
        /// <param name="serviceUniqueIdentifier">The service unique identifier.</param>
        /// <returns>Return code as documented by the stored procedure</returns>
        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceStopAutoEnroll(out ReturnRecord returnRecord, int serviceUniqueIdentifier)
        {   returnRecord = null;
            return this.InvokeDalWithErrorHandling(
                ref returnRecord,
                () => this.dal.ServiceStopAutoEnroll(serviceUniqueIdentifier),
                SqlReturnCode.Success);
        }

        /// <summary>
        /// The AddService function.
        /// </summary>
        /// <param name="returnRecord">The return code.</param>
        /// <param name="databaseUserName">The database account name of this service</param>
        /// <param name="serviceHostId">The service host id of the service</param>
        /// <param name="sid">The security identifier of this service</param>
        /// <param name="dnsName">The DNS name of this service</param>
        /// <param name="machineName">The machine name (non-FQDN) of this service</param>
        /// <returns>Return code as documented by the stored procedure</returns>
        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual int AddService(out ReturnRecord returnRecord, string databaseUserName, System.Guid serviceHostId, string sid, string dnsName, string machineName)
        {   returnRecord = null;
            return this.InvokeDalWithErrorHandling(
                ref returnRecord,
                () => this.dal.AddService(databaseUserName, serviceHostId, sid, dnsName, machineName),
                0);
        }

        /// <summary>
        /// The RemoveService function.
        /// </summary>
        /// <param name="returnRecord">The return code.</param>
        /// <param name="sid">The security identifier of the service</param>
        /// <returns>Return code as documented by the stored procedure</returns>
        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode RemoveService(out ReturnRecord returnRecord, string sid)
        {   returnRecord = null;
            return this.InvokeDalWithErrorHandling(
                ref returnRecord,
                () => this.dal.RemoveService(sid),
                SqlReturnCode.Success);
        }

        /// <summary>
        /// The ServiceActivityPoll function.
        /// </summary>
        /// <param name="returnRecord">The return code.</param>
        /// <param name="serviceUniqueIdentifier">The service unique identifier.</param>
        /// <returns>Return code as documented by the stored procedure</returns>
        [GeneratedCode("GenerateDalWrapper", "7.24.10000.0")]
        public virtual SqlReturnCode ServiceActivityPoll(out ReturnRecord returnRecord, int serviceUniqueIdentifier)
        {   returnRecord = null;
            return this.InvokeDalWithErrorHandling(
                ref returnRecord,
                () => this.dal.ServiceActivityPoll(serviceUniqueIdentifier),
                SqlReturnCode.Success);
        }
#endregion
    }
}
