namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    /// <summary>The common cmdlets' data access: the generated stored-procedure calls, the common get, the data store and session of the DAL.</summary>
    public interface ICommonCmdletsDal : ICommonCmdletsDalBase, ICommonGetDal, ISqlDataStore, IRegistrationDal, Common.ISqlOperations
    {
    }
}
