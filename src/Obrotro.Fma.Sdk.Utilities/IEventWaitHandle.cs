using System;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>A wait handle that can be set and reset; implementations derive from WaitHandle.</summary>
    public interface IEventWaitHandle
    {
        bool Set();

        bool Reset();

        bool WaitOne(TimeSpan timeout);
    }
}
