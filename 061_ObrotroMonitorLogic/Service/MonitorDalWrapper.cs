namespace Obrotro.Monitor.Service
{
    using Obrotro.Fma.Sdk.ServiceCore;

    /// <summary>The Monitor DAL's calls with FMA's error handling (a ReturnRecord for each failure).</summary>
    public sealed class MonitorDalWrapper : DalWrapper
    {
        private readonly MonitorDal dal;

        public MonitorDalWrapper(MonitorDal dal) : base(dal, dal)
        {
            this.dal = dal;
        }

        public void UpdateEnabledFeatures(out ReturnRecord returnRecord, string[] features)
        {
            ReturnRecord record = null;
            this.InvokeDalWithErrorHandling(ref record, () => { this.dal.UpdateEnabledFeatures(features); return 0; }, 0);
            returnRecord = record;
        }
    }
}
