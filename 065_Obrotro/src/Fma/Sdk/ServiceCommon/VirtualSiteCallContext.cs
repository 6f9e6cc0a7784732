/*
 * Scopes an ambient virtual site context to a using block. The constructor assigns the context to
 * VirtualSiteContext.Current and keeps it. Implicit conversions yield that context or its site
 * Guid. Dispose clears Current only after checking it still holds the same context, and throws
 * VirtualSiteContextChangedException if it does not.
 */
using System;
using System.Collections.Concurrent;


namespace Obrotro.Fma.Sdk.ServiceCommon
{
  using Obrotro.Fma.Sdk.ServiceCommon.VirtualSite;

  public sealed class VirtualSiteCallContext<T> : IDisposable where T : VirtualSiteContext
  {
    internal VirtualSiteCallContext(T vsc)
    {
      Current = (T)(VirtualSiteContext.Current = vsc);
    }

    public T Current { get; private set; }

    public static implicit operator T(VirtualSiteCallContext<T> vscc)
    {
      return vscc.Current;
    }

    public static implicit operator Guid(VirtualSiteCallContext<T> vscc)
    {
      return vscc.Current.VirtualSiteId;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private volatile bool _disposed;
    private void Dispose(bool disposing)
    {
      if (_disposed) { return; }
      if (disposing)
      {
        var vsc = (T)(VirtualSiteContext.Current);
        // This is a reference comparison. If Current was replaced in the meantime, it is left as
        // it is, and the throw leaves _disposed false, so a later Dispose repeats the check.
        if (vsc != Current)
        {
          throw new VirtualSiteContextChangedException("VirtualSiteCallContext.Dispose(): Context changed: expected: {0}, actual: {1}", Current, vsc);
        }
        VirtualSiteContext.Current = null;
      }
      _disposed = true;
    }
  }
}
