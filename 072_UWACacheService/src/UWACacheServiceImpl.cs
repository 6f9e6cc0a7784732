using Obrotro.ServiceModel.UWACacheService;
using System;
using System.ServiceModel;
using UWACacheService.CdfModules;
namespace UWACacheService {

    /// <summary>
    /// The implementation of the UWA Cache WCF service, that allows other applications to
    /// connect to the service and invoke its methods
    /// </summary>
    public class UWACacheServiceImpl : IUWACacheService 
    {
        /// <summary>
        /// Clears the existing cache
        /// </summary>
        public void DeleteExistingCache()
        {
            // Every entry point repeats this check; the ToUpper is redundant with the ignore-case
            // comparison but harmless.
            if (string.Compare(ServiceSecurityContext.Current.PrimaryIdentity.Name.ToUpper(),
                                    "NT AUTHORITY\\NETWORK SERVICE", StringComparison.InvariantCultureIgnoreCase)
                != 0)
            {
                UWATracer.Cdf.TraceMsg(
                    "DeleteExistingCache() not called from NETWORK SERVICE, returning without doing anything.");
                // Returns silently to the caller, so a rejected call looks like success apart from
                // the trace.
                return;
            }

            CacheTool.DeleteTheCache();
        }

        /// <summary>
        /// Build the cache afresh overwriting hte currently existing cache
        /// </summary>
        public void CreateCache()
        {
            if (string.Compare(ServiceSecurityContext.Current.PrimaryIdentity.Name.ToUpper(),
                                    "NT AUTHORITY\\NETWORK SERVICE", StringComparison.InvariantCultureIgnoreCase)
                != 0)
            {
                UWATracer.Cdf.TraceMsg("CreateCache() not called from NETWORK SERVICE, returning without doing anything.");
                return;
            }

            // True forces existing cached images to be overwritten; UpdateCacheWithoutOverwrite
            // passes false instead.
            CacheTool.BuildTheCache(true);
        }

        /// <summary>
        /// Build the cache afresh. Do not overwrite the existing entries in the cache.
        /// </summary>
        public void UpdateCacheWithoutOverwrite()
        {
            if (string.Compare(ServiceSecurityContext.Current.PrimaryIdentity.Name.ToUpper(),
                                    "NT AUTHORITY\\NETWORK SERVICE", StringComparison.InvariantCultureIgnoreCase)
                != 0)
            {
                UWATracer.Cdf.TraceMsg(
                    "UpdateCacheWithoutOverwrite() not called from NETWORK SERVICE, returning without doing anything.");
                return;
            }

            CacheTool.BuildTheCache(false);
        }
    }
}
