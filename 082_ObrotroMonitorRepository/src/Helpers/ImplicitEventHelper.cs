/*
 * Runs MonitorData stored procedures against the database behind a DbContext, one public method
 * per kind of implicit event. Each method builds typed SqlParameters, executes its constant
 * command through Database.ExecuteSqlCommand and then writes a trace message. ExecuteSqlCommand
 * runs at once on the database and bypasses the change tracker, so entities already loaded in the
 * context keep their old values. For that reason PowerEventHelper saves pending changes before
 * calling the deregister method and reloads its sessions afterwards. The maintenance-mode method
 * also updates the tracked desktop group and forwards it when a feature check passes.
 */
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Globalization;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Provides a set of helper methods for calling stored SQL procedures based
    /// on events from the publisher in the produce phase of the pipeline
    /// </summary>
    public static class ImplicitEventHelper
    {
        /// <summary>
        /// Placeholders reach the procedure positionally, so their order must follow the
        /// procedure's parameter list, and each name must match a SqlParameter the calling method
        /// supplies; a placeholder with no matching parameter makes execution fail.
        /// </summary>
        private const string TerminateSessionsBySidSql = "exec MonitorData.[TerminateSessionsBySid] @MachineSid, @EventTime";

        /// <summary>
        /// Unlike the session command, this one also takes a numeric reason code;
        /// ProcessBrokerPowerStateUpdated reaches it with ConnectionLost when a machine powers off.
        /// </summary>
        private const string DeregisterMachineBySidSql = "exec MonitorData.[DeregisterMachineBySid] @MachineSid, @EventTime, @DeregisteredCode";
        private const string DeregisterMachinesByCatalogIdSql = "exec MonitorData.[DeregisterMachinesByCatalogId] @CatalogId, @EventTime";
        /// <summary>
        /// Binds the same catalog and time parameters as the deregister command above, so the two
        /// catalog methods differ only in the procedure they run.
        /// </summary>
        private const string DeleteMachinesByCatalogIdSql = "exec MonitorData.[DeleteMachinesByCatalogId] @CatalogId, @EventTime";

        private const string RemoveMachinesByDesktopGroupIdSql = "exec MonitorData.[RemoveMachinesByDesktopGroupId] @DesktopGroupId, @EventTime";

        private const string UpdateMachineMaintenanceModeSql = "exec MonitorData.[UpdateMachineMaintenanceModeByDesktopGroupId] @DesktopGroupId, @IsInMaintenanceMode, @EventTime";

        /// <summary>
        /// Keyed by provisioning scheme rather than catalog, so its caller passes the scheme id
        /// taken from the event.
        /// </summary>
        private const string McsCatalogImageUpdatedSql = "exec MonitorData.[UpdateCatalogImageByProvisioningSchemeId] @ProvisioningSchemeId, @EventTime";

        public static void ProcessSessionTerminateBySid(DbContext context, string machineSid, DateTime eventTime)
        {
            // Setup parameters
            SqlParameter machineSidParam = new SqlParameter("@MachineSid", System.Data.SqlDbType.NVarChar) { Value = machineSid };
            // SqlDbType.DateTime holds years 1753 to 9999 at about 3.33 ms precision, so the event
            // time is rounded on the way in, and an earlier value such as DateTime.MinValue makes
            // execution throw; the DateTime Kind is not sent.
            SqlParameter eventTimeParam = new SqlParameter("@EventTime", System.Data.SqlDbType.DateTime) { Value = eventTime };

            // Build and execute parameterized SqlCommand string
            context.Database.ExecuteSqlCommand(
                ImplicitEventHelper.TerminateSessionsBySidSql,
                machineSidParam,
                eventTimeParam);

            // Traced only after the procedure returns; an exception from ExecuteSqlCommand
            // propagates to the caller and skips this message.
            StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceMsg<string>(
                "Implicit event: processing session terminate for machine SID: {0}.",
                machineSid);
        }

        public static void ProcessMachineDeregisterBySid(DbContext context, string machineSid, DateTime eventTime, DeregistrationReasonCode deregisteredCode)
        {
            // Setup parameters
            SqlParameter machineSidParam = new SqlParameter("@MachineSid", System.Data.SqlDbType.NVarChar) { Value = machineSid };
            SqlParameter eventTimeParam = new SqlParameter("@EventTime", System.Data.SqlDbType.DateTime) { Value = eventTime };
            // Convert.ToInt32 yields the enum's underlying number, so a reason code whose value is
            // 3 is sent as the integer 3.
            SqlParameter deregisteredCodeParam = new SqlParameter("@DeregisteredCode", System.Data.SqlDbType.Int) { Value = Convert.ToInt32(deregisteredCode, CultureInfo.InvariantCulture) };

            // Build and execute parameterized SqlCommand string
            context.Database.ExecuteSqlCommand(
                ImplicitEventHelper.DeregisterMachineBySidSql,
                machineSidParam,
                eventTimeParam,
                deregisteredCodeParam);

            StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceMsg<string>(
                "Implicit event: processing machine deregister for machine SID: {0}.",
                machineSid);
        }

        public static void ProcessMachineDeregisterByCatalog(DbContext context, Guid catalogId, DateTime eventTime)
        {
            // Setup parameters
            SqlParameter catalogIdParam = new SqlParameter("@CatalogId", System.Data.SqlDbType.UniqueIdentifier) { Value = catalogId };
            SqlParameter eventTimeParam = new SqlParameter("@EventTime", System.Data.SqlDbType.DateTime) { Value = eventTime };

            // Build and execute parameterized SqlCommand string
            context.Database.ExecuteSqlCommand(
                ImplicitEventHelper.DeregisterMachinesByCatalogIdSql,
                catalogIdParam,
                eventTimeParam);

            StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceMsg<string>(
                "Implicit event: processing machine deregister for all machines with catalog id: {0}.",
                catalogId.ToString());
        }

        public static void ProcessMachineDeleteByCatalog(DbContext context, Guid catalogId, DateTime eventTime)
        {
            // Setup parameters
            SqlParameter catalogIdParam = new SqlParameter("@CatalogId", System.Data.SqlDbType.UniqueIdentifier) { Value = catalogId };
            SqlParameter eventTimeParam = new SqlParameter("@EventTime", System.Data.SqlDbType.DateTime) { Value = eventTime };

            // Build and execute parameterized SqlCommand string
            context.Database.ExecuteSqlCommand(
                ImplicitEventHelper.DeleteMachinesByCatalogIdSql,
                catalogIdParam,
                eventTimeParam);

            StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceMsg<string>(
                "Implicit event: processing machine delete for all machines with catalog id: {0}.",
                catalogId.ToString());
        }

        public static void ProcessMachineRemovedFromGroup(DbContext context, Guid desktopGroupId, DateTime eventTime)
        {
            // Setup parameters
            SqlParameter desktopGroupIdParam = new SqlParameter("@DesktopGroupId", System.Data.SqlDbType.UniqueIdentifier) { Value = desktopGroupId };
            SqlParameter eventTimeParam = new SqlParameter("@EventTime", System.Data.SqlDbType.DateTime) { Value = eventTime };

            // Build and execute parameterized SqlCommand string
            context.Database.ExecuteSqlCommand(
                ImplicitEventHelper.RemoveMachinesByDesktopGroupIdSql,
                desktopGroupIdParam,
                eventTimeParam);

            StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceMsg<string>(
                "Implicit event: processing machine remove from desktop group for all machines with desktop group id: {0}.",
                desktopGroupId.ToString());
        }

        /// <summary>
        /// After the procedure, this method alone also pushes the changed group out when a feature
        /// check passes.
        /// </summary>
        public static void ProcessDesktopGroupMaintenanceModeChange(DbContext context, Guid desktopGroupId, bool isInMaintenanceMode, DateTime eventTime)
        {
            // Setup parameters
            SqlParameter desktopGroupIdParam = new SqlParameter("@DesktopGroupId", System.Data.SqlDbType.UniqueIdentifier) { Value = desktopGroupId };
            SqlParameter isInMaintenanceModeParam = new SqlParameter("@IsInMaintenanceMode", System.Data.SqlDbType.Bit) { Value = isInMaintenanceMode };
            SqlParameter eventTimeParam = new SqlParameter("@EventTime", System.Data.SqlDbType.DateTime) { Value = eventTime };

            // Build and execute parameterized SqlCommand string
            context.Database.ExecuteSqlCommand(
                ImplicitEventHelper.UpdateMachineMaintenanceModeSql,
                desktopGroupIdParam,
                isInMaintenanceModeParam,
                eventTimeParam);

            try
            {
                // The cast throws InvalidCastException when the context is not a DatabaseContext;
                // that case is caught below, after the procedure has already run, so only the
                // forwarding is skipped.
                var dbContext = (DatabaseContext)context;
                if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(dbContext.VirtualSiteContext))
                {
                    // Find returns the group already tracked by the context or queries the
                    // database for it; it returns null when no group has that id, and then nothing
                    // is sent.
                    Model.DesktopGroup dg = dbContext.DesktopGroups.Find(desktopGroupId);
                    if (dg != null)
                    {
                        // The procedure does not touch this tracked entity, so its fields are set
                        // by hand to match before it is sent; the change reaches the database only
                        // if the context is saved later.
                        dg.IsInMaintenanceMode = isInMaintenanceMode;
                        dg.ModifiedDate = eventTime;
                        CasEventSenderHelper.SendToEventHub(dbContext.VirtualSiteContext, MonitorEventPayloadType.DeliveryGroupMaintenanceModeChanged, dg);
                    }
                }
            }
            catch (InvalidCastException ex)
            {
                // Only the cast failure is caught; any other exception from the feature check,
                // Find or sending propagates and skips the trace below.
                StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceErr<string>(
                        "Error while trying to send the event to CAS  {0}", ex.ToString());
            }

            // Still reached after a caught cast failure, since the procedure itself succeeded.
            StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceMsg<string>(
                "Implicit event: updating machine maintenance mode for all machines with desktop group id: {0}.",
                desktopGroupId.ToString());
        }

        /// <summary>
        /// Called by McsEventHelper.ProcessMcsCatalogImageUpdated with the payload's scheme id and
        /// event time.
        /// </summary>
        public static void ProcessCatalogImageUpdated(DbContext context, Guid provisioningSchemeId, DateTime eventTime)
        {
            // Setup parameters
            SqlParameter provisioningSchemeIdParam = new SqlParameter("@ProvisioningSchemeId", System.Data.SqlDbType.UniqueIdentifier) { Value = provisioningSchemeId };
            SqlParameter eventTimeParam = new SqlParameter("@EventTime", System.Data.SqlDbType.DateTime) { Value = eventTime };

            // Build and execute parameterized SqlCommand string
            context.Database.ExecuteSqlCommand(
                ImplicitEventHelper.McsCatalogImageUpdatedSql,
                provisioningSchemeIdParam,
                eventTimeParam);

            StaticLogHelper<Obrotro.Monitor.Common.DataProcessingLogSourceFactory>.TraceMsg<string>(
                "Implicit event: processing catalog image updated for all machines with provisioning scheme id: {0}.",
                provisioningSchemeId.ToString());
        }
    }
}
