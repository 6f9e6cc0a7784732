using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Pipeline.Payloads;
using System;
using System.Data.Entity;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Handles image-update events from machine creation services. Each method returns 1 whether or
    /// not a record was changed.
    /// </summary>
    public static class McsEventHelper
    {
        /// <summary>
        /// Work is done entirely by the stored procedure. The count returned does not reflect how
        /// many rows it touched.
        /// </summary>
        public static int ProcessMcsCatalogImageUpdated(DbContext context, McsCatalogImageUpdatedPayload payload)
        {
            ImplicitEventHelper.ProcessCatalogImageUpdated(context, payload.ProvisioningSchemeId, payload.EventTime);
            return 1;
        }

        public static int ProcessMcsMachineImageUpdated(DatabaseContext context, McsMachineImageUpdatedPayload payload)
        {
            // Get the machine we're trying to manage
            string machineSid = payload.MachineSid;
            // Uses find rather than find-or-create, so an image update never creates a Machine
            // record for an unknown SID.
            Machine machine = EventUploadHelper.FindMachine(context, machineSid);

            // If machine is null, then we can't really do anything with this event
            // mark the isPendingUpdate flag on the machine indicating it is no longer pending update, otherwise discard this event
            if (machine != null)
            {
                machine.IsPendingUpdate = false;
                // Uses the current UTC time, not the payload's EventTime. ModifiedDate therefore
                // records processing time for this event.
                machine.ModifiedDate = DateTime.UtcNow;
            }
            else
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr<string>(
                    "No Machine record found for McsMachineImageUpdated event for Machine Sid {0}, discarding event.",
                    payload.MachineSid);
            }

            // Returns 1 even when the event is discarded, so the caller cannot tell the two cases
            // apart.
            return 1;
        }
    }
}
