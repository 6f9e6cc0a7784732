namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    /// <summary>The common cmdlets' data access: the generated stored-procedure calls and the common get.</summary>
    public interface ICommonCmdletsDal : ICommonCmdletsDalBase, ICommonGetDal
    {
    }
}
