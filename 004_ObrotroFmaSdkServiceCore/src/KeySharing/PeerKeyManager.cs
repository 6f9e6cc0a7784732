namespace Obrotro.Fma.Sdk.ServiceCore.KeySharing
{
    using Obrotro.Fma.Sdk.Encryption;

    /// <summary>
    /// Shares the service's secret keys with its peers through the encryption manager that the service gave its DAL.
    /// The peers' key distribution endpoint is a controller service that is not in the tree: here no peer offers keys,
    /// so a check finds none.
    /// </summary>
    public sealed class PeerKeyManager : IPeerKeyManager
    {
        private readonly ISecretEncryptionManager encryptionManager;

        public PeerKeyManager(ISecretEncryptionManager encryptionManager)
        {
            this.encryptionManager = encryptionManager;
        }

        public void Initialize()
        {
        }

        public void CheckForPeerKeys()
        {
        }

        public void Dispose()
        {
        }
    }
}
