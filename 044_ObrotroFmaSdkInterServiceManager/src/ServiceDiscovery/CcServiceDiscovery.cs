namespace Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using Obrotro.Fma.Sdk.InterServiceManager.Types;
  using Obrotro.Fma.Sdk.Utilities.Logging;

  /// <summary>
  /// Discover all services registered with CCS
  /// </summary>
  public sealed class CcServiceDiscovery : IServiceDiscovery, IDisposable
  {
    /// <summary>
    /// Dispose flag
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Inter Service Manager
    /// </summary>
    private IInterServiceManager _ism;

    /// <summary>
    /// service instances, initial value before querying CCS.
    /// </summary>
    private ServiceInstance[] _serviceInstances;

    /// <summary>
    /// WCF client base for CCS.
    /// </summary>
    private WcfClientBase<IConfigurationServiceApi> _ccsClient;

    /// <summary>
    /// CCS service family name.
    /// </summary>
    private readonly ServiceFamily ccsServiceFamily = new ServiceFamily("Config", "InterService", 2, 2);

    /// <summary>
    /// Initializes a new instance of the <see cref="CcServiceDiscovery" /> class.
    /// </summary>
    public CcServiceDiscovery(IInterServiceManager ism, IEnumerable<ServiceInstance> serviceInstances)
    {
      // This fails before any field is set, because the WCF client below needs the manager.
      _ism = ism ?? throw new ArgumentNullException(nameof(ism));
      // The configuration service itself is reached through the same failover client, using family
      // "Config"/"InterService".
      _ccsClient = new WcfClientBase<IConfigurationServiceApi>(_ism, ccsServiceFamily, _ism.Logger);
      // The initial list is copied, so later changes to the caller's sequence are not seen. A null
      // sequence throws here.
      _serviceInstances = serviceInstances.ToArray();

      var log = _ism.Logger;
      // The missing logger only skips the trace. Construction has already finished.
      if (log == null) return;
      log.TraceEntryExit("CcServiceDiscovery.CcServiceDiscovery: Created CcServiceDiscovery with '{0}' initial ServiceInstance objects", _serviceInstances.Length);
    }

    /// <summary>
    /// Name of the ServiceDiscovery.
    /// </summary>
    public string Name => "configsvc-discovery";

    /// <summary>
    /// Get the service instances registered with CCS
    /// </summary>
    /// <returns>
    /// All Service Instances matching the criteria
    /// </returns>
    public IEnumerable<ServiceInstance> GetServiceInstances(string virtualSiteId, string serviceType = null, string binding = null, string interfaceType = null, int? version = null)
    {
      var log = _ism.Logger;
      // Before the manager is initialized, only the initial instances are returned. A remote call
      // would fail because WcfClientBase checks initialization.
      if (!_ism.Initialized)
      {
        if (log != null)
        {
          log.TraceMsg("CcServiceDiscovery.GetServiceInstances: Ism is not initialized, return {0} initial ServiceInstance objects", _serviceInstances.Length);
        }

        return _serviceInstances;
      }

      try
      {
        // virtualSiteId is not forwarded, and null is sent in its place.
        var registeredInstances = _ccsClient.RegisteredCallAndRetry(proxy => proxy.GetRegisteredServiceConnections(null, serviceType, binding, interfaceType, version));
        if (log != null)
        {
          log.TraceMsg("CcServiceDiscovery.GetServiceInstances: returned {0} ServiceInstance objects from CCS", registeredInstances.Length);
        }

        return registeredInstances;
      }
      catch (Exception ex)
      {
        if (log != null)
        {
          log.TraceMsg("CcServiceDiscovery.GetServiceInstances: exception thrown {0}, return {1} initial ServiceInstance objects", ex, _serviceInstances.Length);
        }

        // On any failure the initial list is returned, so callers always get a sequence back.
        return _serviceInstances;
      }
    }

    /// <inheritdoc cref="IDisposable" />
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      // Repeated Dispose calls do nothing. After disposal, _ism is null and GetServiceInstances
      // would throw.
      if (_disposed) return;
      if (disposing)
      {
        _serviceInstances = null;
        _ccsClient = null;
        _ism = null;
      }

      _disposed = true;
    }
  }
}
