namespace Obrotro.Fma.Sdk.ServiceCore.KeySharing
{
    using System;

    /// <summary>Shares the service's secret keys with its peer services.</summary>
    public interface IPeerKeyManager : IDisposable
    {
        void Initialize();

        void CheckForPeerKeys();
    }
}
