/*
 * Service discovery that never finds anything: GetServiceInstances returns an empty sequence
 * whatever filters are passed. The constructor rejects null settings but does not keep them.
 * Disposal only sets a flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCommon.Settings;
using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration
{
  public sealed class NoOpServiceDiscovery : IServiceDiscovery
  {
    private volatile bool _disposed;

    public NoOpServiceDiscovery(NoOpRegistrySettings settings)
    {
      if(settings == null)
      {
        throw new ArgumentNullException(nameof(settings));
      }
    }

    public string Name => "no-op";

    public IEnumerable<ServiceInstance> GetServiceInstances(string virtualSiteId, string serviceType = null,
      string binding = null, string interfaceType = null, int? version = null)
    {
      // Returns an empty, non-null sequence for every argument combination, so callers can
      // enumerate the result without a null check.
      return Enumerable.Empty<ServiceInstance>();
    }

    public void Dispose()
    {
      Dispose(true);
    }

    private void Dispose(bool disposing)
    {
      if(!_disposed)
      {
        _disposed = true;
      }
    }
  }
}
