using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.Registry;
using Obrotro.Fma.Sdk.ServiceCommon.VirtualSite;
using Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider;
using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Holds the context of a virtual site.
    /// </summary>
    public class VirtualSiteContext : IDisposable, IVirtualSiteDescriptor
    {
        /// <summary>
        /// Key for the logical call context entry. It flows to async continuations and child
        /// threads started from the call that set it.
        /// </summary>
        private const string VirtualSiteCallContextSlot = "FmaVirtualSiteContext";
        private readonly Guid _virtualSiteId;
        private readonly string _customerName;
        private readonly string _siteDBConnectionString;
        private readonly string _serviceName;
        private readonly string _serviceKey;
        private readonly string _serviceInstanceId;
        private readonly string _eTag;
        private readonly IInterServiceManager _ism;
        private readonly Dictionary<string, string> _encryptionKeys;
        private readonly IRegistrySettings _registry;

        /// <summary>
        /// Volatile because a context stored in the logical call context can be read on other
        /// threads. A Dispose on one thread must be seen by Validate on another.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>
        /// Makes a site context
        /// </summary>
        /// <param name="vsDesc">The context description</param>
        /// <param name="ism">The ISM for the context</param>
        protected VirtualSiteContext(IVirtualSiteDescriptor vsDesc, IInterServiceManager ism)
        {
            // Values are copied once from the descriptor. Later changes to the descriptor's
            // objects do not change these fields.
            _virtualSiteId      = vsDesc.VirtualSiteId;
            _customerName       = vsDesc.CustomerName;
            _siteDBConnectionString = vsDesc.SiteDBConnectionString;
            _serviceName        = vsDesc.ServiceName;
            _serviceKey         = vsDesc.ServiceKey;
            _serviceInstanceId  = vsDesc.ServiceInstanceId;
            // The same dictionary instance is kept, not copied. Changes made through either object
            // are visible through both.
            _encryptionKeys     = vsDesc.DbEncryptionKeys;
            _registry           = vsDesc.Registry;
            _eTag               = vsDesc.ETag;
            _ism                = ism;
        }

        /// <summary>
        /// The virtual site ID for the null virtual site, which is Guid.Empty
        /// 
        /// This is needed by the FMA SDK to instruct the SDK to create a default virtual site 
        /// that connects and uses the default FMA database.  This is needed so that the SDK
        /// can accept FMA 7.9 API calls and interpret them  appropriately.
        /// </summary>
        public static Guid SingleVirtualSiteId => HklmVirtualSiteProvider.SingleVirtualSiteId();

        /// <summary>
        /// The site ID for this site
        /// </summary>
        public Guid VirtualSiteId => Validate()._virtualSiteId;

        /// <summary>
        /// The customer name for this site
        /// </summary>
        public string CustomerName => Validate()._customerName;

        /// <summary>
        /// ADO.NET connection string that will connect us with the database provisioned for our site
        /// </summary>
        public string SiteDBConnectionString => Validate()._siteDBConnectionString;

        /// <summary>
        /// Hash of the current virtual site data - used for optimistic concurrency checks with request history.
        /// </summary>
        public string ETag => Validate()._eTag;

        /// <summary>
        /// This is a string which identifies a specific service instance on a service node.
        /// </summary>
        public string ServiceInstanceId => Validate()._serviceInstanceId;

        /// <summary>
        /// The X509Certificate2 thumbprint that will be used to identify ourselves to the ISM.
        /// </summary>
        public string ServiceKey => Validate()._serviceKey;

        /// <summary>
        /// The name of the service.
        /// </summary>
        public string ServiceName => Validate()._serviceName;

        /// <summary>
        /// Database encryption keys.
        /// </summary>
        public Dictionary<string, string> DbEncryptionKeys => Validate()._encryptionKeys;
        public IRegistrySettings Registry => Validate()._registry;

        /// <summary>
        /// The instance of ISM used for this virtual site context.
        /// </summary>
        public IInterServiceManager Ism => Validate()._ism;

        /// <summary>
        /// Unlike the other members, these two states do not call Validate, so they stay readable
        /// and writable after disposal.
        /// </summary>
        internal DesiredSiteState DesiredState { get; set; }

        internal CurrentSiteState CurrentState { get; set; }

        /// <summary>
        /// Type-safe call context
        /// </summary>
        protected internal static VirtualSiteContext Current
        {
            get
            {
                // Reads the logical call context, so a context set before an await or thread
                // hand-off is still seen afterwards.
                var vsc = CallContext.LogicalGetData(VirtualSiteCallContextSlot) as VirtualSiteContext;
                if (vsc == null)
                    throw new VirtualSiteContextNotSetException("VirtualSiteContext.Current.get: No virtual site context set");

                return vsc;
            }
            set
            {
                var threadId = Thread.CurrentThread.ManagedThreadId;

                // Setting null is the only way to clear. It must run before a different context
                // can be set on the same logical call.
                if (value == null)
                {
                    Log.TraceMsg("Thread[#{0}]: Clear VirtualSiteContext", threadId);
                    // Freeing the named slot also removes the logical call context entry stored
                    // under the same name.
                    CallContext.FreeNamedDataSlot(VirtualSiteCallContextSlot);
                }
                else
                {
                    VirtualSiteContext existing;
                    // Contexts cannot be nested or replaced. Setting a second one, even the same
                    // instance, throws until the slot is cleared with null.
                    if (null != (existing = CallContext.LogicalGetData(VirtualSiteCallContextSlot) as VirtualSiteContext))
                        throw new VirtualSiteContextAlreadySetException(
                            "VirtualSiteContext.Current.set: Context already set, new: {0}, current: {1}", value,
                            existing);

                    // A disposed context cannot be installed. Validate throws before the slot is
                    // written, so the existing state is left unchanged.
                    value.Validate();
                    Log.TraceMsg("Thread[#{0}]: Set {1}", threadId, value);
                    CallContext.LogicalSetData(VirtualSiteCallContextSlot, value);
                }
            }
        }

        /// <summary>
        /// Gets the Guid of the current virtual site context, or null if no virtual site context is set.
        /// </summary>
        /// <returns>The virtual site id, or null.</returns>
        internal static Guid? FetchVirtualSiteContextGuid()
        {
            // Returns null when no context is set instead of throwing like Current. A disposed
            // context in the slot still throws through VirtualSiteId.
            return (CallContext.LogicalGetData(VirtualSiteCallContextSlot) as VirtualSiteContext)?.VirtualSiteId;
        }

        /// <summary>
        /// Implicit cast to Guid.
        /// </summary>
        /// <param name="vsc"></param>
        /// <returns></returns>
        public static implicit operator Guid(VirtualSiteContext vsc)
        {
            // A null context throws NullReferenceException, and a disposed one throws
            // VirtualSiteContextDisposedException, since VirtualSiteId validates.
            return vsc.VirtualSiteId;
        }

        #region Implementation of IDisposable

        /// <summary>
        /// Free the context
        /// </summary>
        public void Dispose()
        {
            // Repeat calls do nothing, so the state is set to Inactive only on the first call.
            if (_disposed)
                return;

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Free the context
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Runs only on explicit disposal. It leaves the state that ToString reports as
                // Inactive.
                CurrentState = CurrentSiteState.Inactive;
            }
            _disposed = true;
        }

        #endregion

        /// <summary>
        /// Pretty-printed site context to assist with debugging.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Reads fields directly rather than through the validating properties. It therefore
            // works after disposal and inside Validate's own exception message, where the
            // properties would throw again.
            return
                "VirtualSiteContext[" +
                    "Id=" + _virtualSiteId + ":" +
                    (_customerName ?? "<unknown>") + ":" +
                    CurrentState + "]";
        }

        /// <summary>
        /// Every public member goes through this call, so any use after Dispose throws. It returns
        /// this so property getters can chain onto it.
        /// </summary>
        protected internal VirtualSiteContext Validate()
        {
            if (_disposed)
                throw new VirtualSiteContextDisposedException("VirtualSiteContext: Attempted use of disposed context: {0}", this);

            return this;
        }
    }
}
