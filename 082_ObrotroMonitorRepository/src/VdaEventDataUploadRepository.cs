/*
 * Sorts one VDA upload by payload type and sends each kind to its own handler. Logon durations and
 * hotfix hashes go straight through a VdaUploadHelper bound to the repository's own
 * DatabaseContext. Resource, process, disk, launch-failure and auto-reconnect records are added to
 * a shared AsyncDataQueue for each type, whose callback opens and disposes its own DatabaseContext
 * for each batch. Event payloads are then handled through a short-lived context of their own.
 * Process runs inside the base UploadData, which afterwards saves changes on the repository's
 * context, so only the first two kinds are saved by that call.
 */
namespace Obrotro.Monitor.Repository
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Repository.Helpers;
    using Obrotro.Monitor.VdaPlugin.VdaCommands;
    using Obrotro.Monitor.Pipeline.Payloads;

    using Obrotro.Monitor.Logic;

    /// <summary>
    /// VDA event data upload repository class
    /// </summary>
    public class VdaEventDataUploadRepository : DataUploadRepository
    {
        /// <summary>
        /// The queued callbacks and the event-payload step use this site context to create new
        /// DatabaseContext instances instead of using the repository's context.
        /// </summary>
        private MonitorVirtualSiteContextBase _virtualSiteContext { get; }
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the VdaEventDataUploadRepository class.
        /// </summary>
        /// <param name="dbContext">the database context</param>
        public VdaEventDataUploadRepository(DatabaseContext dbContext)
            : base(dbContext)
        {
            _virtualSiteContext = dbContext.VirtualSiteContext;
        }
        #endregion

        #region instance methods

        /// <summary>
        /// processes data received from a VDA
        /// </summary>
        /// <param name="payloadData">the payload data to be processed</param>
        /// <returns>the number of items processed</returns>
        public override int Process(IRepositoryData payloadData)
        {
            // The "as" cast yields null both for a null argument and for data of another
            // IRepositoryData type, and either case returns 0 without touching the database.
            VdaEventData vdaData = payloadData as VdaEventData;
            if (vdaData == null)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received (null) VDA event data.");
                return 0;
            }

            int result = 0;
            VdaUploadHelper helper = new VdaUploadHelper(this.DatabaseContext);

            #region VdaLogonDuration

            // OfType is lazy, so every later Count() filters Payloads again. For this kind the
            // result adds the helper's return value rather than the number of records received.
            IEnumerable<VdaLogonDuration> logOnEnumerable = vdaData.Payloads.OfType<VdaLogonDuration>();
            result = result + helper.ProcessVdaLogOn(logOnEnumerable.ToList());
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received {0} VDA logon event records.", logOnEnumerable.Count());

            #endregion VdaLogonDuration

            #region VdaHashKey

            IEnumerable<VdaHashKey> hotfixHashEnumerable = vdaData.Payloads.OfType<VdaHashKey>();
            // As with logon data, the result adds what the helper reports rather than the count
            // logged on the next line.
            result = result + helper.ProcessVdaHotfixHash(hotfixHashEnumerable.ToList(), 0);
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received {0} VDA hotfix hash event records.", hotfixHashEnumerable.Count());

            #endregion VdaHashKey

            #region VdaResourceData

            IEnumerable<VdaResourceData> resourceEnumerable = vdaData.Payloads.OfType<VdaResourceData>();

            // The queue instance for this payload type is built from the callback, site context,
            // size value and ten-second interval. This queue is given 5000 where the other queues
            // use 25. ToList hands the queue a fixed snapshot of the matching payloads rather than
            // a lazy query over Payloads.
            AsyncDataQueue<VdaResourceData>.GetInstance(
                (items) =>
                    {
                        using (DatabaseContext context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            new VdaUploadHelper(context).ProcessVdaResourceData(items.ToList());
                        }
                    },
                _virtualSiteContext,
                5000,
                new TimeSpan(0, 0, 10)).AddRange(resourceEnumerable.ToList());

            // This counts records as soon as they are queued. The count does not show whether the
            // callback later stores them, so a failed batch still counts here.
            result += resourceEnumerable.Count();
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received {0} VDA resource event records.", resourceEnumerable.Count());

            #endregion VdaResourceData

            #region VdaProcessData

            IEnumerable<VdaProcessData> processsEnumerable = vdaData.Payloads.OfType<VdaProcessData>();
            AsyncDataQueue<VdaProcessData>.GetInstance(
                (items) => 
                    {
                        using (DatabaseContext context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            new VdaUploadHelper(context).ProcessVdaProcessData(items.ToList());
                        }
                    }, 
                _virtualSiteContext,
                25,
                new TimeSpan(0, 0, 10)).AddRange(processsEnumerable.ToList());

            // Counted at enqueue time, like resource records.
            result = result + processsEnumerable.Count();
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received {0} VDA process event records.", processsEnumerable.Count());

            #endregion VdaProcessData

            #region VdaDiskOperationData

            IEnumerable<VdaDiskOperationData> diskOperationEnumerable = vdaData.Payloads.OfType<VdaDiskOperationData>();
            AsyncDataQueue<VdaDiskOperationData>.GetInstance(
                (items) => 
                    {
                        using (DatabaseContext context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            new VdaUploadHelper(context).ProcessVdaDiskMetrics(items.ToList());
                        }
                    }, 
                _virtualSiteContext,
                25,
                new TimeSpan(0, 0, 10)).AddRange(diskOperationEnumerable.ToList());
            // Counted at enqueue time, like resource records.
            result = result + diskOperationEnumerable.Count();
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received {0} VDA disk event records.", diskOperationEnumerable.Count());

            #endregion VdaDiskOperationData

            #region ApplicationLaunchFailureData

            IEnumerable<ApplicationLaunchFailureData> appFaultEnumerable = vdaData.Payloads.OfType<ApplicationLaunchFailureData>();
            AsyncDataQueue<ApplicationLaunchFailureData>.GetInstance(
                (items) => 
                    {
                        using (DatabaseContext context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            new VdaUploadHelper(context).ProcessApplicationLaunchFailureData(items.ToList());
                        }
                    }, 
                _virtualSiteContext,
                25,
                new TimeSpan(0, 0, 10)).AddRange(appFaultEnumerable.ToList());
            // Counted at enqueue time, like resource records.
            result = result + appFaultEnumerable.Count();
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received {0} VDA application fault data records.", appFaultEnumerable.Count());

            #endregion ApplicationLaunchFailureData

            #region VdaEuemAutoReconnectsContainer

            IEnumerable<VdaEuemAutoReconnectsContainer> euemAutoReconnectsEnumerable = vdaData.Payloads.OfType<VdaEuemAutoReconnectsContainer>();
            AsyncDataQueue<VdaEuemAutoReconnectsContainer>.GetInstance(
                (items) => 
                    {
                        using (DatabaseContext context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                        {
                            new VdaUploadHelper(context).ProcessSessionAutoReconnects(items.ToList());
                        }
                    }, 
                _virtualSiteContext,
                25,
                new TimeSpan(0, 0, 10)).AddRange(euemAutoReconnectsEnumerable.ToList());
            // Counted at enqueue time, like resource records.
            result = result + euemAutoReconnectsEnumerable.Count();
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received {0} VDA session auto-reconnect data records.", euemAutoReconnectsEnumerable.Count());

            #endregion VdaEuemAutoReconnectsContainer

            #region VdaEventData
            // Any exception from this step is logged here and swallowed, so it never reaches the
            // catch blocks in UploadData and the counts gathered above are still returned.
            try
            {
                var encodedVdaEventsData = vdaData.Payloads.OfType<VdaEventPayload>();
                var sendingDataRecords = 0;
                // This context is disposed before Process returns, so it is separate from the
                // repository context that UploadData saves.
                using (DatabaseContext context = DatabaseContext.DatabaseContextCreator(_virtualSiteContext))
                {
                    sendingDataRecords = new VdaUploadHelper(context).ProcessVdaPayloadData(encodedVdaEventsData.ToList());
                }
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Sent {0} VDA payload data records to event hub.", sendingDataRecords);
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Exception sneding vda payloads to event hub : {0}", ex.Message);
            }
            #endregion VdaEventData

            // Event payloads add nothing to the result. For example, if 2 logon records yield a
            // helper result of 2, the hash helper returns 1, and there are 3 resource records and
            // 1 disk record, the result is 2 + 1 + 3 + 1 = 7.
            return result;
        }
        #endregion
    }
}
