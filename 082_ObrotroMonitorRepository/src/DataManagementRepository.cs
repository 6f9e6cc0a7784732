/*
 * Runs housekeeping on the monitoring database in four groups of tasks. Consolidation methods roll
 * raw rows into minute, hour and day summaries over a bounded time window. Grooming methods delete
 * rows older than per-table cutoffs, and reaping methods remove entities in a given lifecycle
 * state through stored procedures. Sync methods push site, delivery group, machine, session,
 * application, catalog and hypervisor data out through CasEventSenderHelper. Retention days are
 * read once in the constructor, capped by licensed features, and each grooming call turns them
 * into a cutoff of now minus that many days. Most task methods record their outcome as a TaskLog
 * row, and on failure they log a Failed row and rethrow the error wrapped in RepositoryException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Fma.Sdk.ServiceCommon;
using Unity;
using Unity.Injection;
using Unity.Resolution;
using Newtonsoft.Json.Linq;
using LifeCycleState = Obrotro.Monitor.Model.Enums.LifecycleState;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Defines properties and methods for housekeeping and maintenance of the database.
    /// </summary>
    public partial class DataManagementRepository : BaseRepository
    {
        private int FailureGroomingDays;

        private int LoadIndexGroomingDays;

        /// <summary>
        /// Window for rows in the Removed lifecycle state. GroomDeletedData uses it for the
        /// Machine, Catalog, Hypervisor, DesktopGroup and Application tables.
        /// </summary>
        private int RemovedGroomingDays;

        /// <summary>
        /// Window for session grooming. It is passed together with the Disconnected connection
        /// state to the session grooming procedure.
        /// </summary>
        private int SessionGroomingDays;

        /// <summary>
        /// Window for daily-granularity summary rows. Every multi-granularity summary grooming
        /// method uses it for its Daily call.
        /// </summary>
        private int SummaryGroomingDays;

        /// <summary>
        /// Window for hourly-granularity summary rows, used by the Hour call of each summary
        /// grooming method.
        /// </summary>
        private int HourlyRetentionDays;

        /// <summary>
        /// Window for minute-granularity summary rows. Used by the Minute call of the summary
        /// grooming methods that have one; GroomMachineSummary has no minute call.
        /// </summary>
        private int MinuteRetentionDays;

        /// <summary>
        /// Copied straight from configuration with no licensing cap, unlike most other windows.
        /// </summary>
        private int TaskLogRetentionDays;

        private int MachineHotfixLogRetentionDays;

        /// <summary>
        /// Zero when the ApplicationMonitorData feature is unsupported. A zero window makes the
        /// cutoff the current instant.
        /// </summary>
        private int ApplicationInstanceRetentionDays;

        private int ApplicationFaultsRetentionDays;

        private int ApplicationErrorsRetentionDays;

        /// <summary>
        /// Zero unless one of the two proactive notification features is supported. In that case
        /// the cutoff is the current instant.
        /// </summary>
        private int NotificationGroomingDays;

        /// <summary>
        /// Fixed at MAX_RESOURCEUSAGE_RAW_RETENTION_DAYS rather than read from configuration.
        /// </summary>
        private int ResourceUsageRawDataGroomingDays;

        private int ResourceUsageMinuteDataGroomingDays;

        private int ResourceUsageHourDataGroomingDays;

        private int ResourceUsageDayDataGroomingDays;

        private int ProcessUsageRawDataGroomingDays;

        /// <summary>
        /// Capped at MAX_PROCESSUSAGE_MINUTE_RETENTION_DAYS by a plain Math.Min. It does not go
        /// through the licensing check in GetDataRetentionDays.
        /// </summary>
        private int ProcessUsageMinuteDataGroomingDays;

        private int ProcessUsageHourDataGroomingDays;

        private int ProcessUsageDayDataGroomingDays;

        private int SessionMetricsDataGroomingDays;

        private int MachineMetricsDataGroomingDays;

        private int MachineMetricSummaryDataGroomingDays;

        private int ApplicationProbeLogsRetentionDays;

        private int ApplicationProbeEndpointRetentionDays;

        private int SessionAutoReconnectGroomingDays;

        /// <summary>
        /// Default licensing caps used by GetDataRetentionDays when the HistoricalMonitorData
        /// feature is absent. The cap is 31 days when OneMonthMonitorDataRetention is supported and
        /// 7 days otherwise. For example, a configured 90 becomes 31 or 7, while a configured 5
        /// stays 5 under either cap.
        /// </summary>
        private const int MAX_RETENTION_DAYS_ENTERPRISE = 31;

        private const int MAX_RETENTION_DAYS_NONENTERPRISE = 7;

        /// <summary>
        /// The raw resource and process usage windows are set to these one-day constants directly,
        /// so configuration cannot lengthen them.
        /// </summary>
        private const int MAX_RESOURCEUSAGE_RAW_RETENTION_DAYS = 1;

        private const int MAX_PROCESSUSAGE_RAW_RETENTION_DAYS = 1;

        /// <summary>
        /// Upper bound on the process usage minute-level window. A configured 10 becomes 3, and a
        /// configured 2 stays 2.
        /// </summary>
        private const int MAX_PROCESSUSAGE_MINUTE_RETENTION_DAYS = 3;

        /// <summary>
        /// Window used for application instances when the ApplicationMonitorData feature is
        /// unsupported. Being zero, it sets the cutoff to the moment the grooming call runs.
        /// </summary>
        private const int MAX_APPLICATION_RETENTION_DAYS_NONPLATINUM = 0;

        /// <summary>
        /// Applied twice to the application error and fault windows: first as a Math.Min on the
        /// configured value, then as the enterprise cap inside GetDataRetentionDays. A configured
        /// 45 becomes 31. That 31 is then kept, kept, or cut to 7, depending on which licensing
        /// feature is present.
        /// </summary>
        private const int MAX_APPLICATIONERROR_RETENTION_DAYS_PLATINUM = 31;

        private const int MAX_APPLICATIONFAULT_RETENTION_DAYS_PLATINUM = 31;

        /// <summary>
        /// Caps for application probe data. Each is used both as a Math.Min bound and as the
        /// enterprise cap passed to GetDataRetentionDays.
        /// </summary>
        private const int MAX_APPLICATIONPROBELOG_RETENTION_DAYS = 7;

        private const int MAX_APPLICATIONPROBEENDPOINT_RETENTION_DAYS = 10;

        /// <summary>
        /// Cap for session auto-reconnect retention, applied in the same two-step way as the
        /// application error cap.
        /// </summary>
        private const int MAX_SESSIONAUTORECONNECT_RETENTION_DAYS_PLATINUM = 31;

        /// <summary>
        /// Minutes added to now as the default session consolidation start. The negative sign makes
        /// AddMinutes move three minutes back.
        /// </summary>
        private const int DEFAULT_SESSION_CONSOLIDATION_OFFSET = -3;

        /// <summary>
        /// GetNextScheduleDays clamps its day frequency into the range 1 to 3. Callers can lower
        /// the upper bound through maxFrequencyDays.
        /// </summary>
        private const int MIN_GROOMING_FREQUENCY_DAYS = 1;

        private const int MAX_GROOMING_FREQUENCY_DAYS = 3;

        /// <summary>
        /// GetNextScheduleHours clamps its hour frequency to at least 2 and at most its
        /// maxFrequencyHours argument. The argument defaults to 12.
        /// </summary>
        private const int MIN_GROOMING_FREQUENCY_HOURS = 2;

        private const int MAX_GROOMING_FREQUENCY_HOURS = 12;

        /// <summary>
        /// Alternative upper bounds for the process usage schedules: 6, 12 and 36 hours. Each is
        /// passed as maxFrequencyHours, so the lower bound of 2 hours still applies to all of them.
        /// </summary>
        private const int MAX_PROCESSUSAGE_RAW_GROOMING_FREQUENCY_HOURS = 6;

        private const int MAX_PROCESSUSAGE_MINUTES_GROOMING_FREQUENCY_HOURS = 12;

        private const int MAX_PROCESSUSAGE_HOURS_GROOMING_FREQUENCY_HOURS = 36;

        /// <summary>
        /// Each command text runs a MonitorData stored procedure and lists @-named variables after
        /// the procedure name. Those variables are bound by name to the SqlParameters passed with
        /// the command, but they reach the procedure by position. The order inside each string must
        /// therefore match the procedure's parameter order, and every SqlParameter supplied must
        /// use exactly the name written here.
        /// </summary>
        private const string GroomLoadIndexesSql = "exec MonitorData.[GroomLoadIndexes] @DeleteDate";

        private const string GroomFailureSql = "exec MonitorData.[GroomFailureData] @DeleteDate";

        /// <summary>
        /// Takes two arguments, the cutoff and a connection state. GroomSessionData supplies the
        /// Disconnected state as an integer.
        /// </summary>
        private const string GroomSessionSql = "exec MonitorData.[GroomSessionData] @DeleteDate, @ConnectionState";

        private const string GroomTaskLogSql = "exec MonitorData.[GroomTaskLogData] @DeleteDate";

        private const string GroomMachineHotfixLogSql = "exec MonitorData.[GroomMachineHotfixLogData] @DeleteDate";

        private const string GroomApplicationInstancesSql = "exec MonitorData.[GroomApplicationInstances] @DeleteDate";

        /// <summary>
        /// Batched variant: besides the cutoff, it receives the batch size, which is the
        /// NumberofRecordsToDeleteInBatch constant in every call in this class.
        /// </summary>
        private const string GroomApplicationFaultsSql = "exec MonitorData.[GroomApplicationFaults] @DeleteDate, @NumberOfRecordsToDeleteInBatch";

        private const string GroomApplicationErrorsSql = "exec MonitorData.[GroomApplicationErrors] @DeleteDate, @NumberOfRecordsToDeleteInBatch";

        private const string GroomSessionActivitySummarySql = "exec MonitorData.[GroomSessionActivitySummary] @DeleteDate, @Granularity, @NumberOfRecordsToDeleteInBatch";

        private const string GroomFailureLogSummarySql = "exec MonitorData.[GroomFailureLogSummary] @DeleteDate, @Granularity, @NumberOfRecordsToDeleteInBatch";

        private const string GroomLoadIndexSummarySql = "exec MonitorData.[GroomLoadIndexSummary] @DeleteDate, @Granularity, @NumberOfRecordsToDeleteInBatch";

        private const string GroomApplicationInstanceSummarySql = "exec MonitorData.[GroomApplicationInstanceSummary] @DeleteDate, @Granularity, @NumberOfRecordsToDeleteInBatch";

        private const string GroomServerOSDesktopSummarySql = "exec MonitorData.[GroomServerOSDesktopSummary] @DeleteDate, @Granularity, @NumberOfRecordsToDeleteInBatch";        

        private const string GroomDesktopOSDesktopSummarySql = "exec MonitorData.[GroomDesktopOSDesktopSummary] @DeleteDate, @Granularity, @NumberOfRecordsToDeleteInBatch";

        /// <summary>
        /// Session reaping uses its own procedure. It receives a cutoff and a lifecycle state, but
        /// no table or column name.
        /// </summary>
        private const string ReapSessionSql = "exec MonitorData.[ReapSessionData] @DeleteDate, @LifeCycleState";

        /// <summary>
        /// Shared by GroomDeletedData, which passes the Removed state and RemovedGroomingDays, and
        /// by the Reap methods, which pass RequiresResolution and a one-day cutoff. The table and
        /// key column names are passed as NVarChar parameter values, not written into the command
        /// text.
        /// </summary>
        private const string GroomOrReapUnreferencedIdentitySql = "exec MonitorData.[GroomOrReapUnreferencedIdentity] @pk_table, @pk_col, @DeleteDate, @LifeCycleState";

        private const string GroomNotificationLogSql = "exec MonitorData.[GroomNotificationLogData] @DeleteDate";

        private const string GroomResourceUtilizationDataSql = "exec MonitorData.[GroomResourceUtilizationData] @DeleteDate, @NumberofRecordsToDeleteInBatch";

        /// <summary>
        /// Takes a lower and an upper granularity bound. GroomResourceUtilizationSummaryData passes
        /// the pairs Minute–Hour, Hour–Day and Day–Week, each with its own retention window.
        /// </summary>
        private const string GroomResourceUtilizationSummaryDataSql = "exec MonitorData.[GroomResourceUtilizationSummaryData] @DeleteDate, @LowerBoundGranularity, @UpperBoundGranularity, @NumberofRecordsToDeleteInBatch";

        private const string GroomProcessUtilizationDataSql = "exec MonitorData.[GroomProcessUtilizationData] @DeleteDate, @NumberofRecordsToDeleteInBatch, @Offset, @Limit";

        private const string GroomProcessUtilizationMinuteSummaryDataSql = "exec MonitorData.[GroomProcessUtilizationMinuteSummaryData] @DeleteDate, @NumberofRecordsToDeleteInBatch, @Offset, @Limit";

        private const string GroomProcessUtilizationHourSummaryDataSql = "exec MonitorData.[GroomProcessUtilizationHourSummaryData] @DeleteDate, @NumberofRecordsToDeleteInBatch, @Offset, @Limit";

        private const string GroomProcessUtilizationDaySummaryDataSql = "exec MonitorData.[GroomProcessUtilizationDaySummaryData] @DeleteDate, @NumberofRecordsToDeleteInBatch, @Offset, @Limit";

        /// <summary>
        /// Process info grooming takes no cutoff date, only the batch size, offset and limit. It
        /// runs right after the day-level process summary grooming.
        /// </summary>
        private const string GroomProcessInfoDataSql = "exec MonitorData.[GroomProcessInfoData] @NumberofRecordsToDeleteInBatch, @Offset, @Limit";

        private const string GroomSessionMetricsDataSql = "exec MonitorData.[GroomSessionMetricsData] @DeleteDate, @NumberofRecordsToDeleteInBatch";

        private const string GroomMachineMetricDataSql = "exec MonitorData.[GroomMachineMetricData] @DeleteDate, @NumberofRecordsToDeleteInBatch";

        private const string GroomMachineMetricDaySummaryDataSql = "exec MonitorData.[GroomMachineMetricDaySummaryData] @DeleteDate, @NumberofRecordsToDeleteInBatch";

        private const string GroomApplicationProbeLogsSql = "exec MonitorData.[GroomApplicationProbeLogs] @DeleteDate, @NumberOfRecordsToDeleteInBatch";

        /// <summary>
        /// The constant's name and the procedure's name differ. ReapProbeEndpointData is its only
        /// user in this class.
        /// </summary>
        private const string ReapInactiveProbeEndpointSql = "exec MonitorData.[GroomOrReapInactiveProbeEndpoint] @DeleteDate, @NumberOfRecordsToDeleteInBatch";

        private const string GroomMachineSummarySql = "exec MonitorData.[GroomMachineSummary] @DeleteDate, @Granularity, @NumberOfRecordsToDeleteInBatch";

        private const string GroomSessionAutoReconnectsSql = "exec MonitorData.[GroomSessionAutoReconnects] @DeleteDate, @NumberOfRecordsToDeleteInBatch";
        private const int NumberofRecordsToDeleteInBatch = 5000;

        private const int MaxSessionReadCount = 1000;
        private const int MaxMachineReadCount = 1000;
        private const int MaxApplicationReadCount = 1000;
        private const int MaxHypervisorReadCount = 1000;
        private const int MaxCatalogReadCount = 1000;

        /// <summary>
        /// Initializes a new instance of the DataManagementRepository class.
        /// </summary>
        public DataManagementRepository(DatabaseContext dbContext) : base(dbContext)
        {
            // With virtual sites initialized, retention settings come from the configuration
            // attached to this context's virtual site; otherwise they come from the shared
            // MonitorSystemConfiguration instance. The base constructor has already run, so
            // DatabaseContext is available for the feature checks inside SetGroomingRetentionDays.
            if (Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteManager.Initialized)
            {
                this.SetGroomingRetentionDays(dbContext.VirtualSiteContext.MonitorSystemConfiguration);
            }
            else
            {
                this.SetGroomingRetentionDays(Obrotro.Monitor.DataModel.MonitorSystemConfiguration.GetInstance());
            }
        }

        #region consolidation-related methods
        /// <summary>
        /// Summarize the real time failure data.
        /// </summary>
        public void ConsolidateFailureData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                bool goodToGo = true;
                DateTime startDateValue = DateTime.UtcNow.AddMinutes(-1.0);

                // Newest SummaryDate across all failure summary rows. On an empty table,
                // FirstOrDefault over a DateTime projection yields DateTime.MinValue, and the next
                // check reads that as "no summaries yet".
                DateTime latestSummaryDate = this.DatabaseContext.FailureLogSummaries.OrderByDescending(x => x.SummaryDate).Select(x => x.SummaryDate).Take(1).FirstOrDefault();

                // First run: with no summaries yet, the start is the oldest Machine.CreatedDate.
                // If that table is empty too, the procedure is skipped and the run is logged as
                // NoRowsProcessed.
                if (latestSummaryDate == DateTime.MinValue)
                {
                    // Get the oldest Machine failure date.
                    DateTime oldestFailureDate = this.DatabaseContext.Machines.OrderBy(x => x.CreatedDate).Select(x => x.CreatedDate).Take(1).FirstOrDefault();

                    if (oldestFailureDate == DateTime.MinValue)
                    {
                        goodToGo = false;
                    }
                    else
                    {
                        startDateValue = oldestFailureDate;
                    }
                }
                else
                {
                    // Here the newest summary date is taken as is, rather than only when it is
                    // earlier than one minute ago as in the other consolidation methods.
                    // RunConsolidationProcedure still trims it: at 12:00 with a newest summary of
                    // 11:20, the 10-minute cap gives a window of 11:50 to 12:00.
                    startDateValue = latestSummaryDate;
                }

                // Reset after the lookup queries, so the TaskLog RunDate records the moment just
                // before the procedure is called.
                startDate = DateTime.UtcNow;

                if (goodToGo)
                {
                    // Caps the window at 10 minutes back and sets the command timeout to 45 while
                    // the procedure runs.
                    this.RunConsolidationProcedure(startDateValue, "ConsolidateFailureSummaries", 10, 45);
                }

                // SuccessfulCompletion means the procedure ran. NoRowsProcessed means there was no
                // source data to start from.
                this.TaskLog(startDate, DataManagementTask.ConsolidateFailureSummaries, TaskCategory.Consolidation, goodToGo ? TaskResult.SuccessfulCompletion : TaskResult.NoRowsProcessed);
                
            }
            catch (Exception e)
            {
                // Consolidation failures are logged with the failure time rather than startDate.
                // The rethrown RepositoryException names the method, giving a message such as
                // "ConsolidateFailureData failed." with the original error as inner exception.
                this.TaskLog(DateTime.UtcNow, DataManagementTask.ConsolidateFailureSummaries, TaskCategory.Consolidation, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Summarize the real time load index data.
        /// </summary>
        public void ConsolidateLoadIndexData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                bool goodToGo = true;
                DateTime startDateValue = DateTime.UtcNow.AddMinutes(-1);

                // Same first-run logic as failure consolidation: the newest load index summary
                // date, with DateTime.MinValue when the table is empty.
                DateTime latestSummaryDate = this.DatabaseContext.LoadIndexSummaries.OrderByDescending(x => x.SummaryDate).Select(x => x.SummaryDate).Take(1).FirstOrDefault();

                // With no summaries, the start falls back to the oldest LoadIndexes.CreatedDate.
                // With no load indexes either, nothing runs.
                if (latestSummaryDate == DateTime.MinValue)
                {
                    // Get the oldest load index date.
                    DateTime oldestLoadIndexDate = this.DatabaseContext.LoadIndexes.OrderBy(x => x.CreatedDate).Select(x => x.CreatedDate).Take(1).FirstOrDefault();

                    if (oldestLoadIndexDate == DateTime.MinValue)
                    {
                        goodToGo = false;
                    }
                    else
                    {
                        startDateValue = oldestLoadIndexDate;
                    }
                }
                else
                {
                    // The newest summary date is used directly. The 120-minute cap below bounds
                    // it: a newest summary six hours old still yields only the last two hours.
                    startDateValue = latestSummaryDate;
                }

                startDate = DateTime.UtcNow;

                if (goodToGo)
                {
                    // Largest window of the short-interval consolidations: up to 120 minutes back,
                    // timeout 45.
                    this.RunConsolidationProcedure(startDateValue, "ConsolidateLoadIndexSummaries", 120, 45);
                }

                this.TaskLog(startDate, DataManagementTask.ConsolidateLoadIndexSummaries, TaskCategory.Consolidation, goodToGo ? TaskResult.SuccessfulCompletion : TaskResult.NoRowsProcessed);

                
            }
            catch (Exception e)
            {
                this.TaskLog(DateTime.UtcNow, DataManagementTask.ConsolidateLoadIndexSummaries, TaskCategory.Consolidation, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Update machine's current session count
        /// </summary>
        public void ConsolidateMachineSessionCount()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                // No date window is computed. The procedure is called without arguments under the
                // fixed timeout set by RunConsolidationProcedureNoDate.
                this.RunConsolidationProcedureNoDate("ConsolidateMachineSessionCount");

                this.TaskLog(startDate, DataManagementTask.ConsolidateMachineSessionCount, TaskCategory.Consolidation, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                // Failures are recorded against the ConsolidateMachineSessionCount task with the
                // failure time, then rethrown wrapped.
                this.TaskLog(DateTime.UtcNow, DataManagementTask.ConsolidateMachineSessionCount, TaskCategory.Consolidation, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Summarize the real time application data.
        /// </summary>
        public void ConsolidateApplicationData()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                bool goodToGo = true;
                DateTime startDateValue = DateTime.UtcNow.AddMinutes(-1.0);

                // Newest minute-level summary date. Max over a nullable projection returns null on
                // an empty set instead of throwing, and ?? maps that null to DateTime.MinValue.
                DateTime rawSummaryLatestDate =
                    (from x in this.DatabaseContext.ApplicationActivitySummaries where x.Granularity == (int)ApplicationInstanceSummaryGranularity.Minute select x).AsQueryable().Max(a => (DateTime?)a.SummaryDate) ??
                    DateTime.MinValue;

                // The same lookup for hourly rows. Each of the three granularity queries runs as
                // its own database round trip.
                DateTime hourlySummaryLatestDate =
                    (from y in this.DatabaseContext.ApplicationActivitySummaries where y.Granularity == (int)ApplicationInstanceSummaryGranularity.Hour select y).AsQueryable().Max(a => (DateTime?)a.SummaryDate) ??
                    DateTime.MinValue;

                // The same lookup for daily rows.
                DateTime dailySummaryLatestDate =
                    (from z in this.DatabaseContext.ApplicationActivitySummaries where z.Granularity == (int)ApplicationInstanceSummaryGranularity.Daily select z).AsQueryable().Max(a => (DateTime?)a.SummaryDate) ??
                    DateTime.MinValue;


                // Latest of the three dates. It is MinValue only when all three granularities have
                // no rows.
                DateTime latestSummaryDate = new DateTime[] {rawSummaryLatestDate, hourlySummaryLatestDate, dailySummaryLatestDate}.Max();
                
                // First run: the start is the oldest ApplicationInstances.StartDate. If there are
                // no instances, consolidation is skipped.
                if (latestSummaryDate == DateTime.MinValue)
                {
                    // Get the oldest Application Instance date i.e. session creation date.
                    DateTime oldestApplicationDate = this.DatabaseContext.ApplicationInstances.OrderBy(x => x.StartDate).Select(x => x.StartDate).Take(1).FirstOrDefault();

                    if (oldestApplicationDate == DateTime.MinValue)
                    {
                        goodToGo = false;
                    }
                    else
                    {
                        startDateValue = oldestApplicationDate;
                    }
                }
                else if(startDateValue > latestSummaryDate)
                {
                    startDateValue = latestSummaryDate;
                }

                startDate = DateTime.UtcNow;

                if (goodToGo)
                {
                    // The 5-minute cap trims long gaps. With a newest summary of 11:30 at 12:00,
                    // only 11:55 to 12:00 is consolidated on this run.
                    this.RunConsolidationProcedure(startDateValue, "ConsolidateApplicationInstanceSummaries", 5, 45);
                }

                this.TaskLog(startDate, DataManagementTask.ConsolidateApplicationInstanceSummaries, TaskCategory.Consolidation, goodToGo ? TaskResult.SuccessfulCompletion : TaskResult.NoRowsProcessed);

                
            }
            catch (Exception e)
            {
                this.TaskLog(DateTime.UtcNow, DataManagementTask.ConsolidateApplicationInstanceSummaries, TaskCategory.Consolidation, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }
        /// <summary>
        /// Summarize the real time desktop usage data.
        /// </summary>
        public void ConsolidateDesktopUsageData()
        {
            // Returns before any TaskLog row is written when the DesktopUsage feature is not
            // supported. The "as" cast yields null when the virtual site context does not
            // implement IVirtualSiteFeatureCheck.
            if (!FeatureCheck.CheckCurrentSupport("DesktopUsage", this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck))
            {
                return;
            }

            DateTime startDate = DateTime.UtcNow;
            try
            {
                bool goodToGo = true;
                DateTime startDateValue = DateTime.UtcNow.AddMinutes(-1.0);

                // Only the server OS desktop summary table is consulted to find where the previous
                // run stopped, using the same three-granularity lookup as application
                // consolidation.
                DateTime rawSummaryLatestDate =
                    (from x in this.DatabaseContext.ServerOSDesktopSummaries where  x.Granularity == (int)ApplicationInstanceSummaryGranularity.Minute select x).AsQueryable().Max(a => (DateTime?)a.SummaryDate) ??
                    DateTime.MinValue;

                DateTime hourlySummaryLatestDate =
                    (from y in this.DatabaseContext.ServerOSDesktopSummaries where y.Granularity == (int)ApplicationInstanceSummaryGranularity.Hour select y).AsQueryable().Max(a => (DateTime?)a.SummaryDate) ??
                    DateTime.MinValue;

                DateTime dailySummaryLatestDate =
                    (from z in this.DatabaseContext.ServerOSDesktopSummaries where z.Granularity == (int)ApplicationInstanceSummaryGranularity.Daily select z).AsQueryable().Max(a => (DateTime?)a.SummaryDate) ??
                    DateTime.MinValue;


                // Latest summary date across the three granularities, with MinValue meaning no
                // summary rows exist.
                DateTime latestSummaryDate = new DateTime[] { rawSummaryLatestDate, hourlySummaryLatestDate, dailySummaryLatestDate }.Max();

                // First run: with no summaries, the start is the oldest Sessions.CreatedDate. With
                // no sessions, nothing runs.
                if (latestSummaryDate == DateTime.MinValue)
                {
                    // Get the oldest session creation date.
                    DateTime oldestApplicationDate = this.DatabaseContext.Sessions.OrderBy(x => x.CreatedDate).Select(x => x.CreatedDate).Take(1).FirstOrDefault();

                    if (oldestApplicationDate == DateTime.MinValue)
                    {
                        goodToGo = false;
                    }
                    else
                    {
                        startDateValue = oldestApplicationDate;
                    }
                }
                else if (startDateValue > latestSummaryDate)
                {
                    startDateValue = latestSummaryDate;
                }

                startDate = DateTime.UtcNow;

                if (goodToGo)
                {
                    // Runs the desktop usage procedure with a 5-minute cap and timeout 45.
                    this.RunConsolidationProcedure(startDateValue, "ConsolidateDesktopUsageInstanceSummaries", 5, 45);
                }

                // Both outcomes, and the failure path, are recorded under the
                // DesktopUsageDesktopSummaries task.
                this.TaskLog(startDate, DataManagementTask.DesktopUsageDesktopSummaries, TaskCategory.Consolidation, goodToGo ? TaskResult.SuccessfulCompletion : TaskResult.NoRowsProcessed);


            }
            catch (Exception e)
            {
                this.TaskLog(DateTime.UtcNow, DataManagementTask.DesktopUsageDesktopSummaries, TaskCategory.Consolidation, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Summarize the real time usage data.
        /// </summary>
        public void ConsolidateResourceUsageData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                bool goodToGo = true;
                DateTime startDateValue = DateTime.UtcNow.AddMinutes(-1.0);


                // Newest resource utilization summary date per granularity. Null from an empty set
                // becomes MinValue, as in the application lookup.
                DateTime rawSummaryLatestDate =
                    ((from x in this.DatabaseContext.ResourceUtilizationSummary where  x.Granularity == (int)ResourceUtilizationSummaryGranularity.Minute select x).AsQueryable().Max(a => (DateTime?)a.SummaryDate)) ??
                    DateTime.MinValue;

                DateTime hourlySummaryLatestDate =
                    ((from y in this.DatabaseContext.ResourceUtilizationSummary where y.Granularity == (int)ResourceUtilizationSummaryGranularity.Hour select y).AsQueryable().Max(a => (DateTime?)a.SummaryDate)) ??
                    DateTime.MinValue;

                DateTime dailySummaryLatestDate =
                    ((from z in this.DatabaseContext.ResourceUtilizationSummary where z.Granularity == (int)ResourceUtilizationSummaryGranularity.Daily select z).AsQueryable().Max(a => (DateTime?)a.SummaryDate)) ??
                    DateTime.MinValue;

                // MinValue here means no summaries exist at any granularity.
                DateTime latestSummaryDate = new DateTime[] { rawSummaryLatestDate, hourlySummaryLatestDate, dailySummaryLatestDate }.Max();
                    
                // With no summaries, the start is the oldest raw
                // ResourceUtilization.CollectedDate. With no raw rows either, nothing runs.
                if (latestSummaryDate == DateTime.MinValue)
                {
                    // Get the oldest date at which raw data is not summarized.
                    DateTime oldestDataDate = this.DatabaseContext.ResourceUtilization.OrderBy(x => x.CollectedDate).Select(x => x.CollectedDate).Take(1).FirstOrDefault();

                    if (oldestDataDate == DateTime.MinValue)
                    {
                        goodToGo = false;
                    }
                    else
                    {
                        startDateValue = oldestDataDate;
                    }
                }
                else if(startDateValue > latestSummaryDate)
                {
                    startDateValue = latestSummaryDate;
                }

                startDate = DateTime.UtcNow;

                if (goodToGo)
                {
                    // 10-minute cap with a longer command timeout of 300.
                    this.RunConsolidationProcedure(startDateValue, "ConsolidateResourceUtilizationSummary", 10, 300);
                }

                this.TaskLog(startDate, DataManagementTask.ConsolidateResourceUsage, TaskCategory.Consolidation, goodToGo ? TaskResult.SuccessfulCompletion : TaskResult.NoRowsProcessed);
            }
            catch (Exception e)
            {
                this.TaskLog(DateTime.UtcNow, DataManagementTask.ConsolidateResourceUsage, TaskCategory.Consolidation, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Summarize the real time usage data.
        /// </summary>
        public void ConsolidateProcessUsageData(GranularitySettings granularitySettings)
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                bool goodToGo = true;
                DateTime startDateValue = DateTime.UtcNow.AddMinutes(-1.0);

                // Only the minute-level process summary table is consulted for the resume point.
                // The hour and day levels are not read here.
                DateTime latestSummaryDate = (from x in this.DatabaseContext.ProcessUtilizationMinuteSummary select x.SummaryDate).OrderByDescending(x => x).Take(1).FirstOrDefault();

                // With no minute summaries, the start is the oldest raw
                // ProcessUtilization.CollectedDate. With none, nothing runs.
                if (latestSummaryDate == DateTime.MinValue)
                {
                    // Get the oldest date at which raw data is not summarized.
                    DateTime oldestDataDate = this.DatabaseContext.ProcessUtilization.OrderBy(x => x.CollectedDate).Select(x => x.CollectedDate).Take(1).FirstOrDefault();

                    if (oldestDataDate == DateTime.MinValue)
                    {
                        goodToGo = false;
                    }
                    else
                    {
                        startDateValue = oldestDataDate;
                    }
                }
                else if(startDateValue > latestSummaryDate)
                {
                    startDateValue = latestSummaryDate;
                }

                startDate = DateTime.UtcNow;

                if (goodToGo)
                {
                    // Uses the Version2 runner, which adds three bit parameters taken from
                    // granularitySettings. These tell the procedure which of the minute, hour and
                    // day levels to store. The window is capped at 20 minutes back, and the
                    // timeout is 900.
                    this.RunConsolidationProcedureVersion2(startDateValue, "ConsolidateProcessUtilizationSummary", 20, 900, granularitySettings.Minlevel, granularitySettings.HourLevel, granularitySettings.DayLevel);
                }

                // The granularity flags are not part of the logged result, only success or
                // NoRowsProcessed.
                this.TaskLog(startDate, DataManagementTask.ConsolidateProcessUtilizationData, TaskCategory.Consolidation, goodToGo ? TaskResult.SuccessfulCompletion : TaskResult.NoRowsProcessed);
            }
            catch (Exception e)
            {
                this.TaskLog(DateTime.UtcNow, DataManagementTask.ConsolidateProcessUtilizationData, TaskCategory.Consolidation, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Summarize the real time session data.
        /// </summary>
        public void ConsolidateSessionData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                bool goodToGo = true;

                // Default start is three minutes back instead of one, via the negative offset
                // constant.
                DateTime startDateValue = DateTime.UtcNow.AddMinutes(DEFAULT_SESSION_CONSOLIDATION_OFFSET);

                // Newest SessionActivitySummaries date across all granularities, with MinValue
                // when the table is empty.
                DateTime latestSummaryDate = (from x in this.DatabaseContext.SessionActivitySummaries select x.SummaryDate).OrderByDescending(x => x).Take(1).FirstOrDefault();

                // First run: the start is the oldest Connections.CreatedDate. With no connections,
                // consolidation is skipped.
                if (latestSummaryDate == DateTime.MinValue)
                {
                    // Get the oldest Session connections date.
                    DateTime oldestSessionDate = this.DatabaseContext.Connections.OrderBy(x => x.CreatedDate).Select(x => x.CreatedDate).Take(1).FirstOrDefault();

                    if (oldestSessionDate == DateTime.MinValue)
                    {
                        goodToGo = false;
                    }
                    else
                    {
                        startDateValue = oldestSessionDate;
                    }
                }
                else if (startDateValue > latestSummaryDate)
                {
                    startDateValue = latestSummaryDate;
                }

                startDate = DateTime.UtcNow;

                if (goodToGo)
                {
                    // The 5-minute cap is wider than the three-minute default, so the default
                    // start passes through the runner unchanged.
                    this.RunConsolidationProcedure(startDateValue, "ConsolidateSessionActivitySummaries", 5, 45);
                }

                this.TaskLog(startDate, DataManagementTask.ConsolidateSessions, TaskCategory.Consolidation, goodToGo ? TaskResult.SuccessfulCompletion : TaskResult.NoRowsProcessed);
            }
            catch (Exception e)
            {
                this.TaskLog(DateTime.UtcNow, DataManagementTask.ConsolidateSessions, TaskCategory.Consolidation, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }
        
        /// <summary>
        /// Summarize the real time machine metric data.
        /// </summary>
        public void ConsolidateMachineMetric()
        {
            // summarize last 2 days by default
            DateTime startDate = DateTime.UtcNow;
            // 2 × 24 × 60 = 2880 minutes, used below as the window cap. A first run over machine
            // metrics older than two days is trimmed to the last two days.
            int numMinutesToConsolidate = 2*24*60;
            try
            {
                bool goodToGo = true;
                DateTime startDateValue = DateTime.UtcNow.AddMinutes(-1);

                // Newest MachineMetricSummary date. An empty table gives MinValue.
                DateTime latestSummaryDate = (from x in this.DatabaseContext.MachineMetricSummary select x.SummaryDate).OrderByDescending(x => x).Take(1).FirstOrDefault();

                // With no summaries, the start is the oldest MachineMetric.CollectedDate. With no
                // metrics, nothing runs.
                if (latestSummaryDate == DateTime.MinValue)
                {
                    // Get the oldest MachineMetric data.
                    DateTime oldestMetricDate = this.DatabaseContext.MachineMetric.OrderBy(x => x.CollectedDate).Select(x => x.CollectedDate).Take(1).FirstOrDefault();

                    if (oldestMetricDate == DateTime.MinValue)
                    {
                        goodToGo = false;
                    }
                    else
                    {
                        startDateValue = oldestMetricDate;
                    }
                }
                else if (startDateValue > latestSummaryDate)
                {
                    startDateValue = latestSummaryDate;
                }

                startDate = DateTime.UtcNow;

                if (goodToGo)
                {
                    // Passes the two-day cap and timeout 45.
                    this.RunConsolidationProcedure(startDateValue, "ConsolidateMachineMetricSummary", numMinutesToConsolidate, 45);
                }

                this.TaskLog(startDate, DataManagementTask.ConsolidateMachineMetrics, TaskCategory.Consolidation, goodToGo ? TaskResult.SuccessfulCompletion : TaskResult.NoRowsProcessed);
            }
            catch (Exception e)
            {
                this.TaskLog(DateTime.UtcNow, DataManagementTask.ConsolidateMachineMetrics, TaskCategory.Consolidation, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Summarize the real time Machine data.
        /// </summary>
        public void ConsolidateMachineData()
        {
            // Feature gate. With virtual sites, the check uses the site's customer name. Without
            // them, it passes null for both arguments. A disabled feature only writes a trace
            // message and returns, with no TaskLog row.
            if (VirtualSiteManager.Initialized)
            {
                // This is a direct cast, so the context here must be a VirtualSiteContext or the
                // cast throws InvalidCastException before any consolidation runs.
                if (!FeatureCheck.IsMachineConsolidationEnabled(((VirtualSiteContext)DatabaseContext.VirtualSiteContext).CustomerName, DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck))
                {
                    StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("machineconsolidation feature is not enabled");
                        
                    return;
                }
            }
            else
            {
                if (!FeatureCheck.IsMachineConsolidationEnabled(null, null))
                {
                    StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("machineconsolidation feature is not enabled");

                    return;
                }
            }

            // Reached only when machine consolidation is enabled.
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Machine summary consolidation takes no date window, like the machine session
                // count.
                this.RunConsolidationProcedureNoDate("ConsolidateMachineSummary");

                this.TaskLog(startDate, DataManagementTask.ConsolidateMachineSummary, TaskCategory.Consolidation, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(DateTime.UtcNow, DataManagementTask.ConsolidateMachineSummary, TaskCategory.Consolidation, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }


        #endregion consolidation-related methods



        #region grooming-related methods

        /// <summary>
        /// Removes all temporal data and deleted real time data (excluding Machine, Application, Catalog, Desktop Group, Hypervisor) that is older than data retention settings.
        /// </summary>
        public void GroomDeletedData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                
                // Five independent calls of the shared procedure, one per entity table, each with
                // the Removed state and the RemovedGroomingDays cutoff. DoNotEnsureTransaction
                // stops Entity Framework from opening a transaction around each call. If one call
                // throws, the tables after it are skipped and the earlier deletions stay in place.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomOrReapUnreferencedIdentitySql,
                    GetTableNameAsSqlParam("Machine"),
                    GetColumnNameAsSqlParam("Id"),
                    GetDeleteDateAsSqlParam(this.RemovedGroomingDays),
                    GetLifecycleStateAsSqlParam((int)LifeCycleState.Removed));

                // Each call builds fresh SqlParameter objects. A SqlParameter already added to one
                // command's parameter collection cannot be added to another, so the same objects
                // cannot be reused across these calls.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomOrReapUnreferencedIdentitySql,
                    GetTableNameAsSqlParam("Catalog"),
                    GetColumnNameAsSqlParam("Id"),
                    GetDeleteDateAsSqlParam(this.RemovedGroomingDays),
                    GetLifecycleStateAsSqlParam((int)LifeCycleState.Removed));

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomOrReapUnreferencedIdentitySql,
                    GetTableNameAsSqlParam("Hypervisor"),
                    GetColumnNameAsSqlParam("Id"),
                    GetDeleteDateAsSqlParam(this.RemovedGroomingDays),
                    GetLifecycleStateAsSqlParam((int)LifeCycleState.Removed));

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomOrReapUnreferencedIdentitySql,
                    GetTableNameAsSqlParam("DesktopGroup"),
                    GetColumnNameAsSqlParam("Id"),
                    GetDeleteDateAsSqlParam(this.RemovedGroomingDays),
                    GetLifecycleStateAsSqlParam((int)LifeCycleState.Removed));

                // Each cutoff is computed at the moment its parameter is built. The five calls can
                // therefore differ by the time the earlier calls took.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomOrReapUnreferencedIdentitySql,
                    GetTableNameAsSqlParam("Application"),
                    GetColumnNameAsSqlParam("Id"),
                    GetDeleteDateAsSqlParam(this.RemovedGroomingDays),
                    GetLifecycleStateAsSqlParam((int)LifeCycleState.Removed));

                // One TaskLog row covers all five tables.
                this.TaskLog(startDate, DataManagementTask.GroomDeletedData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);

                

            }
            catch (Exception e)
            {
                // Grooming failures are logged with the start time, whereas consolidation failures
                // use the failure time.
                this.TaskLog(startDate, DataManagementTask.GroomDeletedData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog) and deleted real time Failure data that is older than data retention settings.
        /// </summary>
        public void GroomFailureData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // A single procedure call with a cutoff of now minus FailureGroomingDays. With a
                // 7-day window, the cutoff is this moment seven days ago; which rows fall before
                // it is decided in the procedure.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomFailureSql, this.GetDeleteDateAsSqlParam(this.FailureGroomingDays));

                this.TaskLog(startDate, DataManagementTask.GroomFailureData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);

                
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomFailureData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data (not machine, desktop group, catalog) that is older than data retention settings.
        /// </summary>
        public void GroomLoadIndexData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // A single call with the load index window as cutoff. Load index grooming takes no
                // batch size.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomLoadIndexesSql, this.GetDeleteDateAsSqlParam(this.LoadIndexGroomingDays));

                this.TaskLog(startDate, DataManagementTask.GroomLoadIndexData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);

                

            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomLoadIndexData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }



        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings and disconnected sessions.
        /// </summary>
        public void GroomSessionData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // The Disconnected connection state is passed as an integer next to the cutoff.
                // How the procedure combines the two is decided on the database side.
                SqlParameter disconnectedState = new SqlParameter("@ConnectionState", SqlDbType.Int) {Value = (int)Obrotro.Monitor.Model.Enums.ConnectionState.Disconnected};

                // Runs outside an Entity Framework-ensured transaction, like the other grooming
                // calls.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomSessionSql, this.GetDeleteDateAsSqlParam(this.SessionGroomingDays), disconnectedState);

                this.TaskLog(startDate, DataManagementTask.GroomSessionData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);

                
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomSessionData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }



        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomTaskLogData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // TaskLogRetentionDays comes straight from configuration with no licensing cap, so
                // this window can exceed the 7- and 31-day caps.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomTaskLogSql, this.GetDeleteDateAsSqlParam(this.TaskLogRetentionDays));

                this.TaskLog(startDate, DataManagementTask.GroomTaskLog, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);

                
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomTaskLog, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomMachineHotfixLogData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // The hotfix log window is also uncapped configuration.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomMachineHotfixLogSql, this.GetDeleteDateAsSqlParam(this.MachineHotfixLogRetentionDays));

                this.TaskLog(startDate, DataManagementTask.GroomMachineHotfixLog, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);

                
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomMachineHotfixLog, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Remove stale ApplicationInstance older than a given number of days.
        /// </summary>
        public void GroomApplicationInstances()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // When ApplicationMonitorData is unsupported, the window is zero and the cutoff is
                // the current instant.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomApplicationInstancesSql, this.GetDeleteDateAsSqlParam(ApplicationInstanceRetentionDays));

                this.TaskLog(startDate, DataManagementTask.GroomApplicationInstances, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);

                
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomApplicationInstances, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomApplicationFaults()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {                
                // The fault window is at most 31 days. The batch size of 5000 goes as
                // @NumberOfRecordsToDeleteInBatch. The trace message below is written only when
                // the call returns.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomApplicationFaultsSql, this.GetDeleteDateAsSqlParam(this.ApplicationFaultsRetentionDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomApplicationFaults executed successfully");

                this.TaskLog(startDate, DataManagementTask.GroomApplicationFaults, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);

            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomApplicationFaults, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomApplicationErrors()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Same shape as fault grooming, with the error retention window.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomApplicationErrorsSql, this.GetDeleteDateAsSqlParam(this.ApplicationErrorsRetentionDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomApplicationErrors executed successfully");

                this.TaskLog(startDate, DataManagementTask.GroomApplicationErrors, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);

            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomApplicationErrors, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomSessionActivitySummary()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Three calls, from the coarsest granularity to the finest: Daily with the summary
                // window, Hour with the hourly window, Minute with the minute window. A new
                // @Granularity parameter is built for each call because one SqlParameter cannot
                // belong to two commands.
                SqlParameter dailyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) {Value = (int)SessionActivitySummaryGranularity.Daily };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomSessionActivitySummarySql, this.GetDeleteDateAsSqlParam(this.SummaryGroomingDays), dailyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter hourlyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)SessionActivitySummaryGranularity.Hour };

                // Hourly rows use HourlyRetentionDays. If this call throws, the minute call below
                // does not run, but the daily deletions already made stay in place.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomSessionActivitySummarySql, this.GetDeleteDateAsSqlParam(this.HourlyRetentionDays), hourlyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter minuteGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)SessionActivitySummaryGranularity.Minute };

                // Minute rows use the minute window, the last of the three calls.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomSessionActivitySummarySql, this.GetDeleteDateAsSqlParam(this.MinuteRetentionDays), minuteGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                // Success is logged only after all three granularities were groomed.
                this.TaskLog(startDate, DataManagementTask.GroomSessionActivitySummary, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomSessionActivitySummary, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomFailureLogSummary()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Failure log summaries are groomed per granularity, in the same Daily, Hour,
                // Minute order and with the same three windows as session summaries.
                SqlParameter dailyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)FailureLogSummaryGranularity.Daily };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomFailureLogSummarySql, this.GetDeleteDateAsSqlParam(this.SummaryGroomingDays), dailyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter hourlyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)FailureLogSummaryGranularity.Hour };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomFailureLogSummarySql, this.GetDeleteDateAsSqlParam(this.HourlyRetentionDays), hourlyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter minuteGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)FailureLogSummaryGranularity.Minute };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomFailureLogSummarySql, this.GetDeleteDateAsSqlParam(this.MinuteRetentionDays), minuteGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                this.TaskLog(startDate, DataManagementTask.GroomFailureLogSummary, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomFailureLogSummary, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomLoadIndexSummary()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Load index summaries follow the same three-call pattern, keyed by the
                // LoadIndexSummaryGranularity values.
                SqlParameter dailyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)LoadIndexSummaryGranularity.Daily };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomLoadIndexSummarySql, this.GetDeleteDateAsSqlParam(this.SummaryGroomingDays), dailyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter hourlyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)LoadIndexSummaryGranularity.Hour };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomLoadIndexSummarySql, this.GetDeleteDateAsSqlParam(this.HourlyRetentionDays), hourlyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter minuteGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)LoadIndexSummaryGranularity.Minute };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomLoadIndexSummarySql, this.GetDeleteDateAsSqlParam(this.MinuteRetentionDays), minuteGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                this.TaskLog(startDate, DataManagementTask.GroomLoadIndexSummary, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomLoadIndexSummary, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomMachineSummary()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Machine summaries get only the Daily and Hour calls. No minute-granularity
                // grooming is run for them here.
                SqlParameter dailyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)LoadIndexSummaryGranularity.Daily };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomMachineSummarySql, this.GetDeleteDateAsSqlParam(this.SummaryGroomingDays), dailyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter hourlyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)LoadIndexSummaryGranularity.Hour };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomMachineSummarySql, this.GetDeleteDateAsSqlParam(this.HourlyRetentionDays), hourlyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                this.TaskLog(startDate, DataManagementTask.GroomMachineSummary, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomMachineSummary, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomApplicationInstanceSummary()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Application instance summaries follow the same Daily, Hour, Minute sequence.
                SqlParameter dailyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)ApplicationInstanceSummaryGranularity.Daily };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomApplicationInstanceSummarySql, this.GetDeleteDateAsSqlParam(this.SummaryGroomingDays), dailyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter hourlyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)ApplicationInstanceSummaryGranularity.Hour };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomApplicationInstanceSummarySql, this.GetDeleteDateAsSqlParam(this.HourlyRetentionDays), hourlyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter minuteGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)ApplicationInstanceSummaryGranularity.Minute };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomApplicationInstanceSummarySql, this.GetDeleteDateAsSqlParam(this.MinuteRetentionDays), minuteGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                this.TaskLog(startDate, DataManagementTask.GroomApplicationInstanceSummary, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomApplicationInstanceSummary, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomServerOSDesktopSummary()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Server OS desktop summaries use the same three calls and windows.
                SqlParameter dailyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)ApplicationInstanceSummaryGranularity.Daily };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomServerOSDesktopSummarySql, this.GetDeleteDateAsSqlParam(this.SummaryGroomingDays), dailyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter hourlyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)ApplicationInstanceSummaryGranularity.Hour };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomServerOSDesktopSummarySql, this.GetDeleteDateAsSqlParam(this.HourlyRetentionDays), hourlyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter minuteGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)ApplicationInstanceSummaryGranularity.Minute };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomServerOSDesktopSummarySql, this.GetDeleteDateAsSqlParam(this.MinuteRetentionDays), minuteGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                this.TaskLog(startDate, DataManagementTask.GroomServerOSDesktopSummary, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomServerOSDesktopSummary, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomDesktopOSDesktopSummary()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Desktop OS desktop summaries use the same three calls and windows.
                SqlParameter dailyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)ApplicationInstanceSummaryGranularity.Daily };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomDesktopOSDesktopSummarySql, this.GetDeleteDateAsSqlParam(this.SummaryGroomingDays), dailyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter hourlyGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)ApplicationInstanceSummaryGranularity.Hour };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomDesktopOSDesktopSummarySql, this.GetDeleteDateAsSqlParam(this.HourlyRetentionDays), hourlyGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter minuteGranularity = new SqlParameter("@Granularity", SqlDbType.Int) { Value = (int)ApplicationInstanceSummaryGranularity.Minute };

                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomDesktopOSDesktopSummarySql, this.GetDeleteDateAsSqlParam(this.MinuteRetentionDays), minuteGranularity, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                this.TaskLog(startDate, DataManagementTask.GroomDesktopOSDesktopSummary, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomDesktopOSDesktopSummary, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all temporal data(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomNotificationLogData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // The window is zero unless a proactive notification feature is supported, which
                // makes the cutoff the current instant.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomNotificationLogSql, this.GetDeleteDateAsSqlParam(this.NotificationGroomingDays));

                this.TaskLog(startDate, DataManagementTask.GroomNotificationLog, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomNotificationLog, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Remove stale Resource Usage Raw data older than a given number of days.
        /// </summary>
        public void GroomResourceUtilizationData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // The raw resource usage window is the fixed one-day constant, so each run targets
                // rows older than 24 hours before the call.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomResourceUtilizationDataSql, this.GetDeleteDateAsSqlParam(this.ResourceUsageRawDataGroomingDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomResourceUtilization executed successfully");

                this.TaskLog(startDate, DataManagementTask.GroomResourceUtilizationData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomResourceUtilizationData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Remove stale Resource Usage minute, hour and day data older than a given number of days.
        /// </summary>
        public void GroomResourceUtilizationSummaryData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Each call names a granularity band through lower and upper bounds, each with its
                // own window. Minute–Hour uses the minute window, Hour–Day the hour window, and
                // Day–Week the day window.
                SqlParameter MinuteSummaryLowerGranularityBound = new SqlParameter("@LowerBoundGranularity", SqlDbType.Int) { Value = (int)ResourceUtilizationSummaryGranularity.Minute };
                SqlParameter MinuteSummaryUpperGranularityBound = new SqlParameter("@UpperBoundGranularity", SqlDbType.Int) { Value = (int)ResourceUtilizationSummaryGranularity.Hour };
                // Minute band, groomed with ResourceUsageMinuteDataGroomingDays.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomResourceUtilizationSummaryDataSql, this.GetDeleteDateAsSqlParam(this.ResourceUsageMinuteDataGroomingDays), MinuteSummaryLowerGranularityBound, MinuteSummaryUpperGranularityBound, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter HourSummaryLowerGranularityBound = new SqlParameter("@LowerBoundGranularity", SqlDbType.Int) { Value = (int)ResourceUtilizationSummaryGranularity.Hour };
                SqlParameter HourSummaryUpperGranularityBound = new SqlParameter("@UpperBoundGranularity", SqlDbType.Int) { Value = (int)ResourceUtilizationSummaryGranularity.Day };
                // Hour band, groomed with ResourceUsageHourDataGroomingDays.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomResourceUtilizationSummaryDataSql, this.GetDeleteDateAsSqlParam(this.ResourceUsageHourDataGroomingDays), HourSummaryLowerGranularityBound,  HourSummaryUpperGranularityBound, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                SqlParameter DaySummaryLowerGranularityBound = new SqlParameter("@LowerBoundGranularity", SqlDbType.Int) { Value = (int)ResourceUtilizationSummaryGranularity.Day };
                SqlParameter DaySummaryUpperGranularityBound = new SqlParameter("@UpperBoundGranularity", SqlDbType.Int) { Value = (int)ResourceUtilizationSummaryGranularity.Week };
                // Day band, groomed with ResourceUsageDayDataGroomingDays.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomResourceUtilizationSummaryDataSql, this.GetDeleteDateAsSqlParam(this.ResourceUsageDayDataGroomingDays), DaySummaryLowerGranularityBound, DaySummaryUpperGranularityBound, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomResourceUtilizationSummaryData executed successfully");

                this.TaskLog(startDate, DataManagementTask.GroomResourceUtilizationSummaryData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomResourceUtilizationSummaryData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Remove stale Process Utilization raw data older than a given number of days.
        /// </summary>
        public void GroomProcessUtilizationData(int offset, int limit)
        {
            // The offset and limit come from the caller and are traced here before anything runs.
            // This method does not check their values.
            StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("Grooming Started for process utilization raw data Offset:{0} Limit :{1}", offset, limit);

            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Raw process rows use the fixed one-day window plus the batch size, offset and
                // limit, in the order the command text lists them.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomProcessUtilizationDataSql, this.GetDeleteDateAsSqlParam(this.ProcessUsageRawDataGroomingDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch), this.GetOffsetAsSqlParam(offset), this.GetLimitAsSqlParam(limit));

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomProcessUtilizationData executed successfully");

                this.TaskLog(startDate, DataManagementTask.GroomProcessUtilizationData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomProcessUtilizationData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Remove stale Process Utilization minute level data older than a given number of days.
        /// </summary>
        public void GroomProcessUtilizationMinuteData(int offset, int limit)
        {
            StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("Grooming Started for process utilization minute level data Offset:{0} Limit :{1}", offset, limit);

            DateTime startDate = DateTime.UtcNow;
            try
            {
                // Built inline, with the same names and types that GetOffsetAsSqlParam and
                // GetLimitAsSqlParam produce.
                SqlParameter paramOffset = new SqlParameter("@Offset", SqlDbType.Int);
                SqlParameter paramLimit = new SqlParameter("@Limit", SqlDbType.Int);
                paramOffset.Value = offset;
                paramLimit.Value = limit;
                // The minute-level window is at most three days, from the Math.Min in
                // SetGroomingRetentionDays.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomProcessUtilizationMinuteSummaryDataSql, this.GetDeleteDateAsSqlParam(this.ProcessUsageMinuteDataGroomingDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch), paramOffset, paramLimit);

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomProcessUtilizationMinuteSummaryData executed successfully");

                this.TaskLog(startDate, DataManagementTask.GroomProcessUtilizationMinuteData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomProcessUtilizationMinuteData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Grooms hour-level process utilization summaries with the hour window, the batch size and
        /// the caller's offset and limit.
        /// </summary>
        public void GroomProcessUtilizationHourData(int offset, int limit)
        {
            StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("Grooming Started for process utilization hour level data Offset:{0} Limit :{1}", offset, limit);

            DateTime startDate = DateTime.UtcNow;
            try
            {
                // The hour window passes through the licensing caps in GetDataRetentionDays.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomProcessUtilizationHourSummaryDataSql, this.GetDeleteDateAsSqlParam(this.ProcessUsageHourDataGroomingDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch), this.GetOffsetAsSqlParam(offset), this.GetLimitAsSqlParam(limit));

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomProcessUtilizationHourSummaryData executed successfully");

                this.TaskLog(startDate, DataManagementTask.GroomProcessUtilizationHourData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomProcessUtilizationHourData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Grooms day-level process utilization summaries, then process info rows, both with the
        /// same offset and limit.
        /// </summary>
        public void GroomProcessUtilizationDayData(int offset, int limit)
        {
            StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("Grooming Started for process utilization day level data Offset:{0} Limit :{1}", offset, limit);

            DateTime startDate = DateTime.UtcNow;
            try
            {
                // Day-level rows use the licensed day window.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomProcessUtilizationDaySummaryDataSql, this.GetDeleteDateAsSqlParam(this.ProcessUsageDayDataGroomingDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch), this.GetOffsetAsSqlParam(offset), this.GetLimitAsSqlParam(limit));

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomProcessUtilizationDayData executed successfully");

                // Process info grooming has no cutoff date and runs only after the day-level call
                // returned without throwing. Fresh offset and limit parameters are built because
                // the earlier ones already belong to the previous command.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomProcessInfoDataSql, this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch), this.GetOffsetAsSqlParam(offset), this.GetLimitAsSqlParam(limit));

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomProcessInfoDataSql executed successfully");

                // One TaskLog row covers both procedures.
                this.TaskLog(startDate, DataManagementTask.GroomProcessUtilizationDayData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomProcessUtilizationDayData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Remove stale Session Metrics Data data older than a given number of days.
        /// </summary>
        public void GroomSessionMetricsData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // The session metrics window is the fixed one-day constant set in
                // SetGroomingRetentionDays.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomSessionMetricsDataSql, this.GetDeleteDateAsSqlParam(this.SessionMetricsDataGroomingDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                this.TaskLog(startDate, DataManagementTask.GroomSessionMetricsData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomSessionMetricsData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Remove stale Machine Metric Data data older than a given number of days.
        /// </summary>
        public void GroomMachineMetricData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // The machine metric window is licensed, taken from
                // GroomMachineMetricDataRetentionDays.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomMachineMetricDataSql, this.GetDeleteDateAsSqlParam(this.MachineMetricsDataGroomingDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                this.TaskLog(startDate, DataManagementTask.GroomMachineMetricData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomMachineMetricData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Grooms machine metric day summaries with their own licensed window and the standard
        /// batch size. It writes no trace message on success.
        /// </summary>
        public void GroomMachineMetricDaySummaryData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomMachineMetricDaySummaryDataSql, this.GetDeleteDateAsSqlParam(this.MachineMetricSummaryDataGroomingDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));



                this.TaskLog(startDate, DataManagementTask.GroomMachineMetricDaySummaryData, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomMachineMetricDaySummaryData, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Remove stale Application Probe Log data older than a given number of days.
        /// </summary>
        public void GroomApplicationProbeLogs()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // The probe log window is at most 7 days under any license.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomApplicationProbeLogsSql, this.GetDeleteDateAsSqlParam(this.ApplicationProbeLogsRetentionDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomApplicationProbeLogs executed successfully");

                this.TaskLog(startDate, DataManagementTask.GroomApplicationProbeLogs, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomApplicationProbeLogs, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Removes all stale Session Auto Reconnect(not machine, desktop group, catalog, user) that is older than data retention settings.
        /// </summary>
        public void GroomSessionAutoReconnects()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // The auto-reconnect window is at most 31 days, and 7 without a one-month or
                // historical license.
                this.DatabaseContext.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, GroomSessionAutoReconnectsSql, this.GetDeleteDateAsSqlParam(this.SessionAutoReconnectGroomingDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                StaticLogHelper<DataManagementLogSourceFactory>.TraceMsg("GroomSessionAutoReconnects executed successfully");

                this.TaskLog(startDate, DataManagementTask.GroomSessionAutoReconnects, TaskCategory.Grooming, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.GroomSessionAutoReconnects, TaskCategory.Grooming, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        #endregion grooming-related methods

        #region reaping-related methods

        /// <summary>
        /// Reap inactive probe endpoint data.
        /// </summary>
        public void ReapProbeEndpointData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Reaping calls leave out TransactionalBehavior. Entity Framework's default for
                // ExecuteSqlCommand is then to start a transaction when none is active, unlike the
                // grooming calls above.
                this.DatabaseContext.Database.ExecuteSqlCommand(ReapInactiveProbeEndpointSql, this.GetDeleteDateAsSqlParam(this.ApplicationProbeEndpointRetentionDays), this.GetNumberOfRecordsToDeleteInBatch(NumberofRecordsToDeleteInBatch));

                this.TaskLog(startDate, DataManagementTask.ReapProbeEndpoint, TaskCategory.Reaping, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.ReapProbeEndpoint, TaskCategory.Reaping, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Reap Catalog data that are no longer referenced.
        /// </summary>
        public void ReapCatalogData()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                // Catalogs in the RequiresResolution state are reaped with a fixed one-day cutoff,
                // not a configured window.
                this.DatabaseContext.Database.ExecuteSqlCommand(GroomOrReapUnreferencedIdentitySql,
                    GetTableNameAsSqlParam("Catalog"),
                    GetColumnNameAsSqlParam("Id"),
                    GetDeleteDateAsSqlParam(1),
                    GetLifecycleStateAsSqlParam((int)LifeCycleState.RequiresResolution));

                this.TaskLog(startDate, DataManagementTask.ReapCatalog, TaskCategory.Reaping, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.ReapCatalog, TaskCategory.Reaping, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Reap Desktop Group data that are no longer referenced.
        /// </summary>
        public void ReapDesktopGroupData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Delivery groups use the same shared procedure, state and one-day cutoff as
                // catalogs.
                this.DatabaseContext.Database.ExecuteSqlCommand(GroomOrReapUnreferencedIdentitySql,
                    GetTableNameAsSqlParam("DesktopGroup"),
                    GetColumnNameAsSqlParam("Id"),
                    GetDeleteDateAsSqlParam(1),
                    GetLifecycleStateAsSqlParam((int)LifeCycleState.RequiresResolution));

                this.TaskLog(startDate, DataManagementTask.ReapDesktopGroup, TaskCategory.Reaping, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.ReapDesktopGroup, TaskCategory.Reaping, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Reap Hypervisor data that are no longer referenced.
        /// </summary>
        public void ReapHypervisorData()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                // Hypervisors use the same one-day RequiresResolution reap.
                this.DatabaseContext.Database.ExecuteSqlCommand(GroomOrReapUnreferencedIdentitySql,
                    GetTableNameAsSqlParam("Hypervisor"),
                    GetColumnNameAsSqlParam("Id"),
                    GetDeleteDateAsSqlParam(1),
                    GetLifecycleStateAsSqlParam((int)LifeCycleState.RequiresResolution));

                this.TaskLog(startDate, DataManagementTask.ReapHypervisor, TaskCategory.Reaping, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.ReapHypervisor, TaskCategory.Reaping, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Reap Machine data that are no longer referenced.
        /// </summary>
        public void ReapMachineData()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                // Machines use the same one-day RequiresResolution reap.
                this.DatabaseContext.Database.ExecuteSqlCommand(GroomOrReapUnreferencedIdentitySql,
                    GetTableNameAsSqlParam("Machine"),
                    GetColumnNameAsSqlParam("Id"),
                    GetDeleteDateAsSqlParam(1),
                    GetLifecycleStateAsSqlParam((int)LifeCycleState.RequiresResolution));

                this.TaskLog(startDate, DataManagementTask.ReapMachine, TaskCategory.Reaping, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.ReapMachine, TaskCategory.Reaping, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Reap session data that are no longer referenced.
        /// </summary>
        public void ReapSessionData()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {

                // Sessions use the dedicated reap procedure with the one-day cutoff and the
                // RequiresResolution state.
                this.DatabaseContext.Database.ExecuteSqlCommand(ReapSessionSql, this.GetDeleteDateAsSqlParam(1), this.GetLifecycleStateAsSqlParam((int)LifeCycleState.RequiresResolution));

                this.TaskLog(startDate, DataManagementTask.ReapSession, TaskCategory.Reaping, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.ReapSession, TaskCategory.Reaping, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Reap Application data that are no longer referenced.
        /// </summary>
        public void ReapApplicationData()
        {
            DateTime startDate = DateTime.UtcNow;

            try
            {
                // Applications use the shared procedure, with the TaskLog written straight after
                // it.
                this.DatabaseContext.Database.ExecuteSqlCommand(GroomOrReapUnreferencedIdentitySql,
                    GetTableNameAsSqlParam("Application"),
                    GetColumnNameAsSqlParam("Id"),
                    GetDeleteDateAsSqlParam(1),
                    GetLifecycleStateAsSqlParam((int)LifeCycleState.RequiresResolution));
                this.TaskLog(startDate, DataManagementTask.ReapApplication, TaskCategory.Reaping, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.ReapApplication, TaskCategory.Reaping, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }
    #endregion reaping-related methods


    #region methods for CAS site sync
        /// <summary>
        /// Send Desired data to CAS Event Hub
        /// </summary>
        public void SendDBDataToCasEventHub()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                // Sent as the source field of the site sync event.
                string source = "onPrem";
                // The feature check is resolved from the default Unity container on each call, and
                // supplies the site id and name.
                var featureCheck = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>();

                // Send site sync event
                var data = JObject.FromObject(new
                {
                    siteId = featureCheck.GetSiteId(this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString(),
                    siteName = featureCheck.GetSiteName(this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck),
                    eventTime = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture),
                    source = source
                });
                // The site sync event goes out first. Its eventTime uses the "s" sortable pattern
                // (yyyy-MM-ddTHH:mm:ss) under the invariant culture, and the site id is converted
                // to a string.
                CasEventSenderHelper.SendToEventHub(this.DatabaseContext.VirtualSiteContext, MonitorEventPayloadType.SiteSync, data);

                // Send delivery group sync event to resync cache
                var deliveryGroups = this.DatabaseContext.DesktopGroups.Select(x => x).ToList().Cast<EntityBase>().ToList();
                // Every desktop group is sent, with no lifecycle filter. The first ToList loads
                // them from the database, so the Cast to EntityBase then runs in memory. If the
                // site sync send throws, this send does not happen.
                CasEventSenderHelper.SendToEventHub(this.DatabaseContext.VirtualSiteContext, MonitorEventPayloadType.DeliveryGroupSync, deliveryGroups, MonitorEventObjectType.deliveryGroups);

                // Success is logged after both sends return.
                this.TaskLog(startDate, DataManagementTask.SendDBDataToCasEventHub, TaskCategory.CasSiteSync, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.SendDBDataToCasEventHub, TaskCategory.CasSiteSync, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Send active and disconnected sessions to CAS
        /// </summary>
        public void SyncSessionDataToCas()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                // The site id is read once and stamped on every session record.
                string siteId = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>().GetSiteId(this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();

                // Loads all active and disconnected sessions in pages of 1000 before anything is
                // sent.
                List<object> payload = this.GetActiveSessions(siteId);

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncSessionDataToCas sending {0} SessionSync records to BlobStorage", payload.Count);
                // The payload is sent even when it is empty. The trace above records how many
                // records were sent.
                CasEventSenderHelper.SendToBlobStorage(this.DatabaseContext.VirtualSiteContext, MonitorEventPayloadType.SessionSync, payload, true);

                this.TaskLog(startDate, DataManagementTask.SyncSessionDataToCas, TaskCategory.CasSiteSync, TaskResult.SuccessfulCompletion);
            }

            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.SyncSessionDataToCas, TaskCategory.CasSiteSync, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Send active machines to CAS
        /// </summary>
        public void SyncMachineDataToCas()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                var featureCheck = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>();
                string siteId = featureCheck.GetSiteId(this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                string siteName = featureCheck.GetSiteName(this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck);
                // Machine records carry both site id and site name, read from one resolved feature
                // check.
                List<object> payload = this.GetActiveMachines(siteId, siteName);

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncMachineDataToCas sending {0} MachineSync records to BlobStorage", payload.Count);
                // Sent even with zero machines, like the session sync.
                CasEventSenderHelper.SendToBlobStorage(this.DatabaseContext.VirtualSiteContext, MonitorEventPayloadType.MachineSync, payload, true);

                this.TaskLog(startDate, DataManagementTask.SyncMachineDataToCas, TaskCategory.CasSiteSync, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.SyncMachineDataToCas, TaskCategory.CasSiteSync, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Send active applications to CAS
        /// </summary>
        public void SyncApplicationDataToCas()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                string siteId = UnityDependencies.Default.Resolve<IMonitorFeatureCheck>().GetSiteId(this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                // Loads active applications in pages of 1000.
                List<object> payload = this.GetActiveApplications(siteId);

                // Applications are uploaded only when at least one exists. An empty site still
                // logs SuccessfulCompletion.
                if (payload.Count > 0)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("SyncApplicationDataToCas sending {0} ApplicationSync records to BlobStorage", payload.Count);
                    CasEventSenderHelper.SendToBlobStorage(this.DatabaseContext.VirtualSiteContext, MonitorEventPayloadType.ApplicationSync, payload, true);
                }                

                this.TaskLog(startDate, DataManagementTask.SyncApplicationDataToCas, TaskCategory.CasSiteSync, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.SyncApplicationDataToCas, TaskCategory.CasSiteSync, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Send all catalogs to blob storage
        /// </summary>
        public void SyncCatalogDataToCas()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                // Only catalogs in the Active lifecycle state are sent. They are loaded fully
                // before the Cast, like the delivery groups.
                var payload = this.DatabaseContext.Catalogs.Where(x => x.LifecycleState == (int)LifeCycleState.Active).ToList().Cast<EntityBase>().ToList();
                CasEventSenderHelper.SendToEventHub(this.DatabaseContext.VirtualSiteContext, MonitorEventPayloadType.CatalogSync, payload, MonitorEventObjectType.catalogs);

                this.TaskLog(startDate, DataManagementTask.SyncCatalogDataToCas, TaskCategory.CasSiteSync, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.SyncCatalogDataToCas, TaskCategory.CasSiteSync, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Send all hypervisors to blob storage
        /// </summary>
        public void SyncHypervisorDataToCas()
        {
            DateTime startDate = DateTime.UtcNow;
            try
            {
                // Only Active hypervisors are sent, through the same event hub path as catalogs.
                var payload = this.DatabaseContext.Hypervisors.Where(x => x.LifecycleState == (int)LifeCycleState.Active).ToList().Cast<EntityBase>().ToList();
                CasEventSenderHelper.SendToEventHub(this.DatabaseContext.VirtualSiteContext, MonitorEventPayloadType.HypervisorSync, payload, MonitorEventObjectType.hypervisors);

                this.TaskLog(startDate, DataManagementTask.SyncHypervisorDataToCas, TaskCategory.CasSiteSync, TaskResult.SuccessfulCompletion);
            }
            catch (Exception e)
            {
                this.TaskLog(startDate, DataManagementTask.SyncHypervisorDataToCas, TaskCategory.CasSiteSync, TaskResult.Failed, e.ToString());
                throw new RepositoryException(string.Format(CultureInfo.InvariantCulture, "{0} failed.", MethodBase.GetCurrentMethod().Name), e);
            }
        }

        #endregion

        #region public static utility functions
        /// <summary>
        /// Computes the TimeSpan for the next grooming/consolidation.
        /// </summary>
        /// <remarks>
        /// when the value specified in defaultFrequencyDays is in the range from 1 to 3, use the value.
        /// otherwise, the day is divided by the frequency to compute a unit for the next effort.
        /// </remarks>
        public static TimeSpan GetNextScheduleDays(int defaultFrequencyDays, int defaultHour, TimeSpan delayTime, int maxFrequencyDays = MAX_GROOMING_FREQUENCY_DAYS)
        {
            // Values below 1, including zero or negative frequencies, are raised to 1 day.
            defaultFrequencyDays = (Math.Max(MIN_GROOMING_FREQUENCY_DAYS, defaultFrequencyDays));
            // Then capped at maxFrequencyDays. With the default of 3, a frequency of 5 becomes 3
            // days; despite its name, the variable holds days.
            double computedHours = Math.Min(maxFrequencyDays, defaultFrequencyDays);

            // Example: at 22:30 local time with frequency 1, defaultHour 2 and a 15-minute
            // delayTime, adding one day gives tomorrow 22:30. Keeping only its date and setting
            // 02:00, then adding 15 minutes, gives tomorrow 02:15. The result is 3 h 45 min.
            TimeSpan delay = TimeSpan.FromDays(computedHours);
            DateTime nextScheduleTime = DateTime.Now.Add(delay);
            // The time of day is dropped, so the run lands at defaultHour on the target date. A
            // defaultHour outside 0–23 makes this DateTime constructor throw
            // ArgumentOutOfRangeException.
            DateTime nextScheduleDateTime = new DateTime(nextScheduleTime.Year, nextScheduleTime.Month, nextScheduleTime.Day, defaultHour, 0, 0, DateTimeKind.Local);
            nextScheduleDateTime = nextScheduleDateTime.Add(delayTime);
            // DateTime.Now is read again here, so the result is measured from this moment rather
            // than from the earlier reading.
            return nextScheduleDateTime - DateTime.Now;
        }

        /// <summary>
        /// Computes the TimeSpan for the next grooming/consolidation.
        /// </summary>
        /// <remarks>
        /// when the value specified in defaultFrequencyHours is in the range from 2 to 12, use the value.
        /// otherwise, the day is divided by the frequency to compute a unit for the next effort.
        /// </remarks>
        public static TimeSpan GetNextScheduleHours(int defaultFrequencyHours, int maxFrequencyHours = MAX_GROOMING_FREQUENCY_HOURS)
        {
            // Frequencies below 2 hours are raised to 2.
            defaultFrequencyHours = (Math.Max(MIN_GROOMING_FREQUENCY_HOURS, defaultFrequencyHours));
            // Then capped at maxFrequencyHours. With the defaults, 1 becomes 2, 8 stays 8 and 20
            // becomes 12. Unlike GetNextScheduleDays, no time of day is aligned.
            double computedHours = Math.Min(maxFrequencyHours, defaultFrequencyHours);

            return TimeSpan.FromHours(computedHours);
        }

        /// <summary>
        /// Raw process usage schedule, from 2 to 6 hours. A requested 8 gives 6.
        /// </summary>
        public static TimeSpan GetNextScheduleForProcessUsageRaw(int defaultFrequencyHours)
        {
            return GetNextScheduleHours(defaultFrequencyHours, MAX_PROCESSUSAGE_RAW_GROOMING_FREQUENCY_HOURS);
        }

        /// <summary>
        /// Minute-level process usage schedule, from 2 to 12 hours.
        /// </summary>
        public static TimeSpan GetNextScheduleForProcessUsageMinutes(int defaultFrequencyHours)
        {
            return GetNextScheduleHours(defaultFrequencyHours, MAX_PROCESSUSAGE_MINUTES_GROOMING_FREQUENCY_HOURS);
        }

        /// <summary>
        /// Hour-level process usage schedule, from 2 to 36 hours. A requested 24 stays 24.
        /// </summary>
        public static TimeSpan GetNextScheduleForProcessUsageHours(int defaultFrequencyHours)
        {
            return GetNextScheduleHours(defaultFrequencyHours, MAX_PROCESSUSAGE_HOURS_GROOMING_FREQUENCY_HOURS);
        }
        #endregion

        #region private functions

            #region utility functions

        private SqlParameter GetOffsetAsSqlParam(int offset)
        {


            // The name must match @Offset in the process utilization command texts.
            SqlParameter parameter = new SqlParameter("@Offset", SqlDbType.Int);
            parameter.Value = offset;
            return parameter;
        }

        private SqlParameter GetLimitAsSqlParam(int limit)
        {
            // The name must match @Limit in the process utilization command texts.
            SqlParameter parameter = new SqlParameter("@Limit", SqlDbType.Int);
            parameter.Value = limit;
            return parameter;
        }

        private SqlParameter GetDeleteDateAsSqlParam(int groomingDays)
        {
            // Cutoff in UTC, now minus groomingDays, typed DateTime. With 7 the cutoff is this
            // moment a week ago, and with 0 it is the current instant. A new parameter is built on
            // every call, so each command gets its own.
            SqlParameter param = new SqlParameter("@DeleteDate", SqlDbType.DateTime);
            param.Value = DateTime.UtcNow.AddDays(-groomingDays);
            return param;
        }

        private SqlParameter GetNumberOfRecordsToDeleteInBatch(int NumberOfRecordsToDeleteInBatch)
        {


            // Named @NumberOfRecordsToDeleteInBatch, the batch size argument of the grooming
            // procedures.
            SqlParameter parameter = new SqlParameter("@NumberOfRecordsToDeleteInBatch", SqlDbType.Int);
            parameter.Value = NumberOfRecordsToDeleteInBatch;
            return parameter;
        }

        private SqlParameter GetLifecycleStateAsSqlParam(int state)
        {
            // The enum value is passed as an int, for example Removed during grooming or
            // RequiresResolution during reaping.
            SqlParameter param = new SqlParameter("@LifeCycleState", SqlDbType.Int);
            param.Value = state;
            return param;
        }

        private static SqlParameter GetTableNameAsSqlParam(string value)
        {
            // The table name goes to the procedure as NVarChar data, not as part of the command
            // text.
            SqlParameter param = new SqlParameter("@pk_table", SqlDbType.NVarChar);
            param.Value = value;
            return param;
        }

        private static SqlParameter GetColumnNameAsSqlParam(string value)
        {
            // The key column name is passed the same way. Every caller here passes "Id".
            SqlParameter param = new SqlParameter("@pk_col", SqlDbType.NVarChar);
            param.Value = value;
            return param;
        }

        /// <summary>
        /// Runs a MonitorData procedure with no arguments. procedureName is formatted into the
        /// command text, so it must be a bare procedure name; every caller passes a literal.
        /// </summary>
        private void RunConsolidationProcedureNoDate(string procedureName)
        {
            string sqlCommandText = string.Format(CultureInfo.InvariantCulture, "exec [MonitorData].[{0}]", procedureName);

            // T336652, Raise timeout for consolidation as exec failure will starve the consolidation operation
            var savedtimeout = this.DatabaseContext.CommandTimeout;
            // The shared context's timeout is raised to 45 only for this call, and the previous
            // value is kept for restoring.
            this.DatabaseContext.CommandTimeout = 45;

            try
            {
                // Success and failure are both traced with the command text. Any exception is
                // rethrown unchanged for the public caller to log and wrap.
                this.DatabaseContext.Database.ExecuteSqlCommand(sqlCommandText);

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} executed successfully. ", sqlCommandText);
            }
            catch (Exception)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} failed. ", sqlCommandText);
                throw;
            }
            finally
            {
                // The finally block restores the saved timeout even when the procedure throws, so
                // later commands on the same context keep their normal timeout.
                this.DatabaseContext.CommandTimeout = savedtimeout;
            }
        }

        /// <summary>
        /// Runs a consolidation procedure over the window from a start date to now. The start is
        /// clamped to at most maxPastMinutesToConsolidate back, and connectionTimeOut applies only
        /// during the call.
        /// </summary>
        private void RunConsolidationProcedure(DateTime startDateValue, string procedureName, int maxPastMinutesToConsolidate, int connectionTimeOut = 45)
        {
            DateTime startDate = startDateValue;

            SqlParameter startDateParam = new SqlParameter("@StartDate", SqlDbType.DateTime);

            SqlParameter endDateParam = new SqlParameter("@EndDate", SqlDbType.DateTime);

            // Clamp: at 12:00 with a start of 11:20 and a cap of 10, 40 minutes exceeds 10, so the
            // start becomes 11:50. A start of 11:55 is kept. A start later than now also passes
            // through unchanged.
            if ((DateTime.UtcNow - startDate).TotalMinutes > maxPastMinutesToConsolidate)
            {
                startDate = DateTime.UtcNow.AddMinutes(-maxPastMinutesToConsolidate);
            }

            // The end of the window is read after the clamp, so end minus start can be a little
            // more than the cap.
            DateTime endDateValue = DateTime.UtcNow;

            startDateParam.Value = startDate;

            endDateParam.Value = endDateValue;

            // Start and end reach the procedure as positional arguments, in that order.
            string sqlCommandText = string.Format(CultureInfo.InvariantCulture, "exec [MonitorData].[{0}] @StartDate, @EndDate", procedureName);

            // T336652, Raise timeout for consolidation as exec failure will starve the consolidation operation
            var savedtimeout = this.DatabaseContext.CommandTimeout;
            this.DatabaseContext.CommandTimeout = connectionTimeOut;

            try
            {
                // The two dates are sent as SqlDbType.DateTime parameters.
                this.DatabaseContext.Database.ExecuteSqlCommand(sqlCommandText, startDateParam, endDateParam);

                // The traced dates come from ToString on the parameter values, which formats them
                // with the current culture.
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} executed successfully. StartDate: {1}. EndDate: {2}", sqlCommandText, startDateParam.Value.ToString(), endDateParam.Value.ToString());
            }
            catch (Exception)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} failed. StartDate: {1}. EndDate: {2}", sqlCommandText, startDateParam.Value.ToString(), endDateParam.Value.ToString());
                // A bare throw keeps the original stack trace. The finally block below still
                // restores the timeout.
                throw;
            }
            finally
            {
                this.DatabaseContext.CommandTimeout = savedtimeout;
            }
        }

        /// <summary>
        /// Same window and clamping as RunConsolidationProcedure, plus three bit flags telling the
        /// procedure which granularity levels to store. All three default to true.
        /// </summary>
        private void RunConsolidationProcedureVersion2(DateTime startDateValue, string procedureName, int maxPastMinutesToConsolidate, int connectionTimeOut = 45, bool bStoreMinLevelGranularity = true, bool bStoreHourLevelGranulairy = true, bool bStoreDayLevelGranularity = true)
        {
            DateTime startDate = startDateValue;

            SqlParameter startDateParam = new SqlParameter("@StartDate", SqlDbType.DateTime);

            SqlParameter endDateParam = new SqlParameter("@EndDate", SqlDbType.DateTime);
            // The bit parameters follow the two dates in the command text, in the order minute,
            // hour, day.
            SqlParameter minlevelGranularitySqlParam = new SqlParameter("@MinLevelGranularity", SqlDbType.Bit);
            SqlParameter hourlevelGranularitySqlParam = new SqlParameter("@HourLevelGranularity", SqlDbType.Bit);
            SqlParameter daylevelGranularitySqlParam = new SqlParameter("@DayLevelGranularity", SqlDbType.Bit);

            if ((DateTime.UtcNow - startDate).TotalMinutes > maxPastMinutesToConsolidate)
            {
                // Same clamp rule. ConsolidateProcessUsageData passes a 20-minute cap, so a start
                // 2 hours old becomes now minus 20 minutes.
                startDate = DateTime.UtcNow.AddMinutes(-maxPastMinutesToConsolidate);
            }

            DateTime endDateValue = DateTime.UtcNow;

            startDateParam.Value = startDate;

            endDateParam.Value = endDateValue;

            // The booleans are assigned directly; ADO.NET sends them as SQL bit values.
            minlevelGranularitySqlParam.Value = bStoreMinLevelGranularity;
            hourlevelGranularitySqlParam.Value = bStoreHourLevelGranulairy;
            daylevelGranularitySqlParam.Value = bStoreDayLevelGranularity;

            string sqlCommandText = string.Format(CultureInfo.InvariantCulture, "exec [MonitorData].[{0}] @StartDate, @EndDate, @MinLevelGranularity, @HourLevelGranularity, @DayLevelGranularity", procedureName);

            // T336652, Raise timeout for consolidation as exec failure will starve the consolidation operation
            var savedtimeout = this.DatabaseContext.CommandTimeout;
            // ConsolidateProcessUsageData raises the timeout to 900 here. The finally block
            // restores it afterwards.
            this.DatabaseContext.CommandTimeout = connectionTimeOut;

            try
            {
                this.DatabaseContext.Database.ExecuteSqlCommand(sqlCommandText, startDateParam, endDateParam, minlevelGranularitySqlParam, hourlevelGranularitySqlParam, daylevelGranularitySqlParam);

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} executed successfully. StartDate: {1}. EndDate: {2}", sqlCommandText, startDateParam.Value.ToString(), endDateParam.Value.ToString());
            }
            catch (Exception)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} failed. StartDate: {1}. EndDate: {2}", sqlCommandText, startDateParam.Value.ToString(), endDateParam.Value.ToString());
                throw;
            }
            finally
            {
                this.DatabaseContext.CommandTimeout = savedtimeout;
            }
        }

        /// <summary>
        /// Set all the data retention days.
        /// </summary>
        private void SetGroomingRetentionDays(IMonitorSystemConfiguration configuration)
        {
            // Every retention field is set here. Many go through GetDataRetentionDays, whose
            // feature checks read this context's virtual site, so the result depends on the
            // licensed features at construction time.
            this.SessionGroomingDays = this.GetDataRetentionDays(configuration.GroomSessionsRetentionDays);
            this.FailureGroomingDays = this.GetDataRetentionDays(configuration.GroomFailuresRetentionDays);
            this.LoadIndexGroomingDays = this.GetDataRetentionDays(configuration.GroomLoadIndexesRetentionDays);
            this.RemovedGroomingDays = this.GetDataRetentionDays(configuration.GroomDeletedRetentionDays);

            // Summary windows: daily rows use SummaryGroomingDays, and the hourly and minute
            // windows are licensed separately.
            this.SummaryGroomingDays = this.GetDataRetentionDays(configuration.GroomSummariesRetentionDays);
            this.HourlyRetentionDays = this.GetDataRetentionDays(configuration.GroomHourlyRetentionDays);
            this.MinuteRetentionDays = this.GetDataRetentionDays(configuration.GroomMinuteRetentionDays);

            // The raw resource usage window ignores configuration and is fixed at one day.
            this.ResourceUsageRawDataGroomingDays = MAX_RESOURCEUSAGE_RAW_RETENTION_DAYS;
            this.ResourceUsageMinuteDataGroomingDays = this.GetDataRetentionDays(configuration.GroomResourceUsageMinuteDataRetentionDays);
            this.ResourceUsageHourDataGroomingDays = this.GetDataRetentionDays(configuration.GroomResourceUsageHourDataRetentionDays);
            this.ResourceUsageDayDataGroomingDays = this.GetDataRetentionDays(configuration.GroomResourceUsageDayDataRetentionDays);

            // The session metrics window is set from the same one-day constant as raw resource
            // usage.
            this.SessionMetricsDataGroomingDays = MAX_RESOURCEUSAGE_RAW_RETENTION_DAYS;
            this.MachineMetricsDataGroomingDays = this.GetDataRetentionDays(configuration.GroomMachineMetricDataRetentionDays);
            this.MachineMetricSummaryDataGroomingDays = this.GetDataRetentionDays(configuration.GroomMachineMetricDaySummaryDataRetentionDays);

            this.ProcessUsageRawDataGroomingDays = MAX_PROCESSUSAGE_RAW_RETENTION_DAYS;
            // Only a Math.Min cap is applied here, with no licensing check. A configured 5 becomes
            // 3.
            this.ProcessUsageMinuteDataGroomingDays = Math.Min(MAX_PROCESSUSAGE_MINUTE_RETENTION_DAYS, configuration.GroomProcessUsageMinuteDataRetentionDays);
            this.ProcessUsageHourDataGroomingDays = this.GetDataRetentionDays(configuration.GroomProcessUsageHourDataRetentionDays);
            this.ProcessUsageDayDataGroomingDays = this.GetDataRetentionDays(configuration.GroomProcessUsageDayDataRetentionDays);

            // Capped twice. A configured 45 is first cut to 31, then kept with historical or
            // one-month licensing, or cut to 7 without either.
            this.ApplicationErrorsRetentionDays = this.GetDataRetentionDays(Math.Min(configuration.GroomApplicationErrorsRetentionDays, MAX_APPLICATIONERROR_RETENTION_DAYS_PLATINUM), MAX_APPLICATIONERROR_RETENTION_DAYS_PLATINUM);
            this.ApplicationFaultsRetentionDays = this.GetDataRetentionDays(Math.Min(configuration.GroomApplicationFaultsRetentionDays, MAX_APPLICATIONFAULT_RETENTION_DAYS_PLATINUM), MAX_APPLICATIONFAULT_RETENTION_DAYS_PLATINUM);

            // A configured 20 becomes 7 under every license, because both the Math.Min and the
            // enterprise cap are 7.
            this.ApplicationProbeLogsRetentionDays = this.GetDataRetentionDays(Math.Min(configuration.GroomApplicationProbeLogsRetentionDays, MAX_APPLICATIONPROBELOG_RETENTION_DAYS), MAX_APPLICATIONPROBELOG_RETENTION_DAYS);
            this.ApplicationProbeEndpointRetentionDays = this.GetDataRetentionDays(Math.Min(configuration.GroomApplicationProbeLogsRetentionDays, MAX_APPLICATIONPROBEENDPOINT_RETENTION_DAYS), MAX_APPLICATIONPROBEENDPOINT_RETENTION_DAYS);
            // Same two-step cap as application errors, at 31 days.
            this.SessionAutoReconnectGroomingDays = this.GetDataRetentionDays(Math.Min(configuration.GroomSessionAutoReconnectsRetentionDays, MAX_SESSIONAUTORECONNECT_RETENTION_DAYS_PLATINUM), MAX_SESSIONAUTORECONNECT_RETENTION_DAYS_PLATINUM);

            // The configured application instance window applies only with ApplicationMonitorData;
            // otherwise it is zero, which makes the grooming cutoff the current instant.
            this.ApplicationInstanceRetentionDays = FeatureCheck.CheckCurrentSupport("ApplicationMonitorData", this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck) ? configuration.GroomApplicationInstanceRetentionDays : MAX_APPLICATION_RETENTION_DAYS_NONPLATINUM;
            // Either notification feature enables the configured notification window; with
            // neither, the window is zero.
            this.NotificationGroomingDays = (FeatureCheck.CheckCurrentSupport("ProactiveNotifications", this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck) || FeatureCheck.CheckCurrentSupport("ProactiveNotificationsV2", this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck))
                ? configuration.GroomNotificationLogRetentionDays : 0;

            // The task log and hotfix log windows are copied without any cap.
            this.TaskLogRetentionDays = configuration.GroomTaskLogRetentionDays;
            this.MachineHotfixLogRetentionDays = configuration.GroomMachineHotfixLogRetentionDays;
        }

        /// <summary>
        /// Get data retention days, controlled by licensing.
        /// </summary>
        /// <param name="configuredValue">the value configured</param>
        /// <param name="maxRetentionDaysEnterprise">the maximum of the retention for enterprise(monthly) license</param>
        /// <param name="maxRetentionDaysNonEnterprise">the maximum of the retention for non-enterprise</param>
        /// <returns>the available value</returns>
        private int GetDataRetentionDays(int configuredValue, int maxRetentionDaysEnterprise = MAX_RETENTION_DAYS_ENTERPRISE, int maxRetentionDaysNonEnterprise = MAX_RETENTION_DAYS_NONENTERPRISE)
        {
            // With historical monitor data licensed, the configured value is returned unchanged,
            // however large.
            if (FeatureCheck.CheckCurrentSupport("HistoricalMonitorData", this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck))
            {
                return configuredValue;
            }

            // Otherwise the result is the smaller of the configured value and the cap for the
            // license tier. With the defaults, a configured 14 gives 14 under one-month licensing
            // and 7 otherwise.
            return FeatureCheck.CheckCurrentSupport("OneMonthMonitorDataRetention", this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck) ? Math.Min(maxRetentionDaysEnterprise, configuredValue) : Math.Min(maxRetentionDaysNonEnterprise, configuredValue);
        }

        /// <summary>
        /// Collects Active machines whose role is ServerDesktop, page by page, into one list of
        /// anonymous records for the machine sync payload.
        /// </summary>
        private List<object> GetActiveMachines(string siteId, string siteName)
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Entry GetActiveMachines: Getting Active Machines for Machine Sync");
            int readCount = 0;
            // Starting at -1 makes the loop body run at least once.
            int lastReadCount = -1;
            var activeMachines = new List<object>();

            while (lastReadCount != 0)
            {
                // eventTime is taken per page, so records from different pages can carry different
                // times.
                string currentUtcTime = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture);
                // Ordering by machine id before Skip gives the pages a stable order. LINQ to
                // Entities also requires an OrderBy before Skip. The null checks on DesktopGroup
                // are translated into the SQL projection.
                var selectedMachines = this.DatabaseContext.Machines.Where(machine =>
                                         machine.LifecycleState == (int)LifeCycleState.Active && machine.MachineRole == (int)MachineRole.ServerDesktop
                                         ).Select(machine => new
                                         {
                                             machineId = machine.Id,
                                             machineSid = machine.Sid,
                                             machineName = machine.Name,
                                             machineDnsName = machine.DnsName,
                                             currentSessionCount = machine.CurrentSessionCount,
                                             registrationState = machine.CurrentRegistrationState,
                                             catalogId = machine.CatalogId,
                                             deliveryGroupId = machine.DesktopGroupId,
                                             deliveryGroupName = machine.DesktopGroup != null ? machine.DesktopGroup.Name : null,
                                             sessionSupport = machine.DesktopGroup != null ? machine.DesktopGroup.SessionSupport : 0,
                                             failureDate = machine.FailureDate,
                                             faultState = machine.FaultState,
                                             isInMaintenanceMode = machine.IsInMaintenanceMode,
                                             siteId = siteId,
                                             siteName = siteName,
                                             eventTime = currentUtcTime
                                         }).OrderBy(m => m.machineId).Skip(readCount).Take(1000).ToList();

                // Paging example: 2500 matching machines are read as 1000, 1000 and 500. The short
                // last page sets lastReadCount to 0 and ends the loop. Exactly 2000 needs a third
                // query that returns 0 rows.
                activeMachines.AddRange(selectedMachines);
                readCount += selectedMachines.Count;
                // Only a full page of 1000 keeps the loop going.
                lastReadCount = selectedMachines.Count == 1000 ? selectedMachines.Count : 0;
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Read {0} ActiveMachine records from DB. Total machine records read so far {1}", selectedMachines.Count, readCount);
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Exit GetActiveMachines: Read total {0} Active Machines from Monitor DB", activeMachines.Count);
            return activeMachines;
        }

        /// <summary>
        /// The active and disconnected sessions of active machines, read in pages of 1000 as the machines are.
        /// </summary>
        private List<object> GetActiveSessions(string siteId)
        {
            // Same paging scheme as GetActiveMachines, keyed by session key, for sessions in the
            // Active lifecycle state whose connection state is Active or Disconnected.
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Entry GetActiveSessions: Getting Active Sessions for Session Sync");
            int readCount = 0;
            int lastReadCount = -1;
            var activeSessions = new List<object>();

            while (lastReadCount != 0)
            {
                string currentUtcTime = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture);
                // The user and machine fields are null when the session has no linked user or
                // machine, so a session is not dropped for lacking them.
                var selectedSessions = this.DatabaseContext.Sessions.Where(session =>
                                         session.LifecycleState == (int)LifeCycleState.Active &&
                                         (session.ConnectionState == (int)Model.Enums.ConnectionState.Active || session.ConnectionState == (int)Model.Enums.ConnectionState.Disconnected)
                                         ).Select(session => new
                                         {
                                             sessionKey = session.SessionKey,
                                             startDate = session.StartDate,
                                             connectionState = session.ConnectionState,
                                             sessionType = session.SessionType,
                                             userId = session.User != null ? session.User.Sid : null,
                                             userName = session.User != null ? session.User.UserName : null,
                                             machineId = session.MachineId,
                                             machineName = session.Machine != null ? session.Machine.Name : null,
                                             deliveryGroupId = session.Machine != null ? session.Machine.DesktopGroupId : null,
                                             siteId = siteId,
                                             eventTime = currentUtcTime
                                         }).OrderBy(s => s.sessionKey).Skip(readCount).Take(1000).ToList();

                activeSessions.AddRange(selectedSessions);
                readCount += selectedSessions.Count;
                // Stops after the first page with fewer than 1000 sessions.
                lastReadCount = selectedSessions.Count == 1000 ? selectedSessions.Count : 0;
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Read {0} ActiveSession records from DB. Total session records read so far {1}", selectedSessions.Count, readCount);
            }

            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Exit GetActiveSessions: Read total {0} Active Sessions from Monitor DB", activeSessions.Count);
            return activeSessions;
        }

        /// <summary>
        /// Collects Active applications in pages of 1000, ordered by id. Each record's eventTime is
        /// the application's ModifiedDate rather than the current time.
        /// </summary>
        private List<object> GetActiveApplications(string siteId)
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Entry GetApplications: Getting Application data for Application Sync");
            int readCount = 0;
            int lastReadCount = -1;
            var applications = new List<object>();

            while (lastReadCount != 0)
            {
                // The anonymous projection runs in SQL. Only the listed columns are read.
                var selectedActiveApplications = this.DatabaseContext.Applications.Where(apps => apps.LifecycleState == (int)LifeCycleState.Active)
                                              .Select(apps => new
                                              {
                                                  applicationId = apps.Id,
                                                  applicationName = apps.Name,
                                                  publishedName = apps.PublishedName,
                                                  applicationType = apps.ApplicationType,
                                                  enabled = apps.Enabled,
                                                  adminFolder = apps.AdminFolder,
                                                  lifecycleState = apps.LifecycleState,
                                                  applicationPath = apps.Path,
                                                  browserName = apps.BrowserName,
                                                  createdDate = apps.CreatedDate,
                                                  eventTime = apps.ModifiedDate,
                                                  siteId = siteId,
                                              }).OrderBy(x => x.applicationId).Skip(readCount).Take(1000).ToList();

                applications.AddRange(selectedActiveApplications);
                readCount += selectedActiveApplications.Count;
                // Stops after the first page with fewer than 1000 applications.
                lastReadCount = selectedActiveApplications.Count == 1000 ? selectedActiveApplications.Count : 0;

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Read {0} Application records from DB. Total application records read so far {1}", selectedActiveApplications.Count, readCount);
            }
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Exit GetApplication: Read total {0} Application from Monitor DB", applications.Count);
            return applications;
        }

        

        /// <summary>
        /// Log the run time to the DB.
        /// </summary>
        private void TaskLog(DateTime taskRunDate, DataManagementTask task, TaskCategory taskCategory, TaskResult taskResult, string errorMessage = null)
        {
            // Builds one TaskLog row. RunDate is the time the caller passes, while CreatedDate and
            // ModifiedDate are the moment the row is written.
            TaskLog taskLog = new TaskLog();
            taskLog.CreatedDate = DateTime.UtcNow;
            taskLog.ModifiedDate = DateTime.UtcNow;
            taskLog.Result = (int)taskResult;
            taskLog.RunDate = taskRunDate;
            // Null on success. On failure it holds the full exception text from e.ToString().
            taskLog.ErrorMessage = errorMessage;
            taskLog.Task = (int)task;
            taskLog.TaskCategory = (int)taskCategory;

            // The entry is added and saved right away through the base repository, so each task
            // result is persisted as soon as the task finishes or fails.
            this.Add(taskLog);
            this.SaveChanges();
        }

        #endregion private functions

        #endregion
    }
}
