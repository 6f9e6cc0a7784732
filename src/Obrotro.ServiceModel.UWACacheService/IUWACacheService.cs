using System.ServiceModel;

namespace Obrotro.ServiceModel.UWACacheService
{
    /// <summary>
    /// The UWA cache service's contract: rebuilds or clears the cache of installed UWA packages.
    /// </summary>
    [ServiceContract]
    public interface IUWACacheService
    {
        [OperationContract]
        void DeleteExistingCache();

        [OperationContract]
        void CreateCache();

        [OperationContract]
        void UpdateCacheWithoutOverwrite();
    }
}
