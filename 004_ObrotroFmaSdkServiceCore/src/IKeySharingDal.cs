/*
 * Declares one step that gives the data access layer a site connection together with a secret
 * encryption manager.
 */
using System.Security.Cryptography.X509Certificates;

using Obrotro.Fma.Sdk.Encryption;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public interface IKeySharingDal
    {
        void InitializeEncryptionManager(SiteDataStoreConnection siteConnection, ISecretEncryptionManager secretEncryptionManager);
    }
}
