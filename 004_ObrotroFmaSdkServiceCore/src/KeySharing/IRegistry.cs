using Obrotro.Fma.Sdk.Registry;

namespace Obrotro.Fma.Sdk.ServiceCore.KeySharing
{
    /// <summary>The registry settings where a service keeps its key-sharing secrets.</summary>
    public interface IRegistry : IRegistrySettings
    {
    }
}
