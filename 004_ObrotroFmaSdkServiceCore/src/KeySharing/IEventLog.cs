namespace Obrotro.Fma.Sdk.ServiceCore.KeySharing
{
    /// <summary>The key-sharing events of the service's event log (057's Events raise them).</summary>
    public interface IEventLog
    {
        void RaiseEncryptionError(string message);

        void RaiseKeyUpdateError(string message);

        void RaiseSecurityKeysDataInvalid(string message);

        void RaiseSecurityKeyInvalid(string keyGuid, string message);
    }
}
