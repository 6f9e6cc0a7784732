namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System.ServiceModel;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;

    /// <summary>The SDK endpoint's common operations, which every FMA service serves (ServiceCore implements them).</summary>
    [ServiceContract]
    public interface ICommonCmdlets : ICommonGet, IConfigurationData, IDataStore, IManagement, IMultipleDataStore, IRegistration, ITask
    {
    }
}
