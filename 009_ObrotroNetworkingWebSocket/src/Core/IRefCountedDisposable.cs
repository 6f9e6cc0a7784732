/*
 * A disposable whose lifetime is shared through AddRef reference counting.
 */
using System;

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IRefCountedDisposable : IDisposable
    {
        void AddRef();
    }
}
