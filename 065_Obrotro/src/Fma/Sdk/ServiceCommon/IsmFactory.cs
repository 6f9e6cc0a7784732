using System;
using System.Collections.Generic;

using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.ServiceCommon.Settings;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Factory that creates the ISM.
    /// </summary>
    public static class IsmFactory
    {
        /// <summary>
        /// Creates an ISM object.
        /// </summary>
        /// <param name="log">Log object</param>
        /// <param name="sid">calling user's sid</param>
        public static IInterServiceManager Create(IFmaLog log, string sid, Guid virtualSiteId)
        {
            // The ISM type is read from the ServiceSettings singleton and passed on as its string
            // name.
            return Create(log, sid, ServiceSettings.Instance.IsmType.ToString(), virtualSiteId);
        }

        /// <summary>
        /// Creates an ISM object.
        /// </summary>
        /// <param name="log">Log object</param>
        /// <param name="sid">calling user's sid</param>
        /// <param name="ismType">ISM type</param>
        public static IInterServiceManager Create(IFmaLog log, string sid, string ismType, Guid virtualSiteId)
        {
            IInterServiceManager retVal;

            log.TraceMsg("IsmFactory.Create - creating ISM legacy");
            retVal = new InterServiceManager.InterServiceManager(sid, log, virtualSiteId);
            Log.TraceMsg("IsmFactory.Create legacy ism");
            return retVal;
        }
        /// <summary>
        /// Initializes an ISM object.
        /// </summary>
        /// <param name="ism">ISM object</param>
        /// <param name="configInterServiceInstance">list of pre-existing service instances</param>
        /// <param name="serviceGroupUid">Service Group Id</param>

        public static void Initialize(IInterServiceManager ism, Guid serviceGroupUid, IEnumerable<ServiceInstance> configInterServiceInstance)
        {
            // Discovery is built from this same ISM and then handed back to it, so the two refer
            // to each other. The ISM must exist before discovery can be created.
            ism.Initialize(serviceGroupUid, CreateServiceDiscovery(ism, configInterServiceInstance));            
        }
       
        public static IServiceDiscovery CreateServiceDiscovery(this IInterServiceManager ism, IEnumerable<ServiceInstance> configInterServiceInstance)
        {
            // The pre-existing service instances from configuration go straight to the discovery
            // object.
            return new CcServiceDiscovery(ism,configInterServiceInstance);
        }        
    }
}
