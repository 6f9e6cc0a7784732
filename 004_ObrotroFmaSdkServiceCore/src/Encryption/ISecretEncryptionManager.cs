namespace Obrotro.Fma.Sdk.Encryption
{
    using System.Security;

    /// <summary>Encrypts and decrypts the service's secrets; the service hands its own manager to the DAL.</summary>
    public interface ISecretEncryptionManager
    {
        byte[] EncryptSecret(SecureString secret);

        SecureString DecryptSecret(byte[] cipherText);
    }
}
