namespace Obrotro.Monitor.Repository
{
    using System.Linq;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Repository.Helpers;
    using Obrotro.Monitor.Pipeline.Payloads;

    /// <summary>
    /// Controller event data upload repository class
    /// </summary>
    public class ControllerEventDataUploadRepository : DataUploadRepository
    {
        /// <summary>
        /// Initializes a new instance of the ControllerEventDataUploadRepository class.
        /// </summary>
        /// <param name="dbContext">the database context</param>
        public ControllerEventDataUploadRepository(DatabaseContext dbContext)
            : base(dbContext)
        {
        }

        /// <summary>
        /// processes data received from a controller
        /// </summary>
        /// <param name="payloadData">the data to be processed</param>
        /// <returns>the number of items processed</returns>
        public override int Process(IRepositoryData payloadData)
        {
            ControllerEventData controllerEventData = payloadData as ControllerEventData;
            if (controllerEventData == null)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received (null) Controller event data.");
                return 0;
            }

            int payloadCount = 0;
            // Both helper calls use this repository's context, so UploadData's SaveChanges
            // persists what they add.
            ControllerUploadHelper helper = new ControllerUploadHelper(this.DatabaseContext); 

            var controllerMachineInfoEnumerable = controllerEventData.Payloads.OfType<ControllerMachineInfoPayload>();
            // The OfType sequence is passed unmaterialized, so the helper evaluates it against the
            // payloads each time it enumerates.
            payloadCount += helper.ProcessControllerMachineInfo(controllerMachineInfoEnumerable);

            var controllerHotfixInfoEnumerable = controllerEventData.Payloads.OfType<ControllerHotfixInfoPayload>();
            // Zero is passed as the starting retry attempt, as the hotfix hash processing does for
            // VDA data.
            return payloadCount + helper.ProcessControllerHotfixInfo(controllerHotfixInfoEnumerable, 0);
        }
    }
}
