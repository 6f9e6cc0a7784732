/*
 * Registration backend that contacts nothing. Each call logs through Log.TraceMsg and builds one
 * result per input item, in input order. Each result's Status is Success when the settings'
 * Enabled flag is true and Failure otherwise. Register mints registration ids, while DeRegister
 * and SendHeartBeat copy the ids from earlier RegistrationResult objects into their own result
 * types. Disposal only sets a flag.
 */
using System;
using System.Collections.Generic;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCommon.Settings;
using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration
{
  public sealed class NoOpRegistrationBackend : IServiceRegistrationBackend
  {
    /// <summary>
    /// Required at construction. Its Enabled flag is read on every call to choose each result's
    /// Status.
    /// </summary>
    private readonly NoOpRegistrySettings _settings;
    private volatile bool _disposed;

    public NoOpRegistrationBackend(NoOpRegistrySettings settings)
    {
      _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public string Name => "no-op";

    public IServiceRegistrySettings Settings => _settings;

    /// <summary>
    /// An empty sequence yields an empty list. A null sequence makes the foreach throw
    /// NullReferenceException.
    /// </summary>
    public IList<DeRegistrationResult> DeRegister(IEnumerable<RegistrationResult> registrationResults)
    {
      var ret = new List<DeRegistrationResult>();
      foreach(var res in registrationResults)
      {
        Log.TraceMsg("NoOpRegistrationBackend.DeRegister: Registration Id:'{0}' de-registered for Virtual Site Identifier '{1}' is de-registered", res.RegistrationId, res.VirtualSiteId);
        var result = new DeRegistrationResult(res.VirtualSiteId, _settings.Enabled ? Status.Success : Status.Failure);
        ret.Add(result);
      }
      return ret;
    }

    public IList<RegistrationResult> Register(IEnumerable<string> virtualSiteIds,
      IEnumerable<ServiceInstance> serviceInstances)
    {
      var ret = new List<RegistrationResult>();
      foreach(var virtualSiteId in virtualSiteIds)
      {
        // Each virtual site gets a fresh GUID string, so registering the same site twice yields
        // two different registration ids.
        var id = Guid.NewGuid().ToString();
        Log.TraceMsg("NoOpRegistrationBackend.Register: Virtual Site Identifier '{0}' is now registered with Registration Id:'{1}'", virtualSiteId, id);
        var result = new RegistrationResult(virtualSiteId, id, _settings.Enabled ? Status.Success : Status.Failure);
        ret.Add(result);
      }
      return ret;
    }

    public IList<RenewalResult> SendHeartBeat(IEnumerable<RegistrationResult> registrationResults)
    {
      var ret = new List<RenewalResult>();
      foreach(var res in registrationResults)
      {
        Log.TraceMsg("NoOpRegistrationBackend.SendHeartBeat: Registration Id:'{0} Virtual Site Identifier '{1}' registration was renewed", res.RegistrationId, res.VirtualSiteId);
        // The registration id is carried over unchanged from the input, so a renewal can be
        // matched to the registration it refers to.
        var result = new RenewalResult(res.VirtualSiteId, res.RegistrationId, _settings.Enabled ? Status.Success : Status.Failure);
        ret.Add(result);
      }
      return ret;
    }

    public void Dispose()
    {
      Dispose(true);
    }

    /// <summary>
    /// Idempotent: after the first call, later calls find _disposed already true and do nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if(!_disposed)
      {
        _disposed = true;
      }
    }
  }
}
