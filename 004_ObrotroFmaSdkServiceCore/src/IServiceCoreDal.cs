namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;

    /// <summary>The service core's data access: its own calls, the common cmdlets' and the site services'.</summary>
    public interface IServiceCoreDal : IServiceCoreDalBase, ICommonCmdletsDal, ISiteServicesDal, IDisposable
    {
    }
}
