namespace Obrotro.Monitor.Service
{
    using Obrotro.Fma.Sdk.ServiceCore;

    /// <summary>The Monitor DAL's calls with FMA's error handling (a ReturnRecord for each failure).</summary>
    public sealed class MonitorDalWrapper : DalWrapper
    {
        public MonitorDalWrapper(MonitorDal dal) : base(dal, dal)
        {
        }
    }
}
