/*
 * Keeps process-wide DAL settings in static members: a per-thread no-commit flag, a forced-failure
 * flag, the log the DAL writes to, and an optional service name. PropertiesForLog builds the
 * property set for database-health log events. The performance-counter methods forward their
 * arguments to PerfMon.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

using static Obrotro.Fma.Sdk.Utilities.Logging.LoggingMsgExtensions;
using static Obrotro.Fma.Sdk.Utilities.Logging.MiscLogExtensions;


namespace Obrotro.Fma.Sdk.Dal {

  public static class DALRuntime {

    static internal Dictionary<string, Object> PropertiesForLog(string eventType, DateTime eventTime) {
      var logProperties = new Dictionary<string, Object>{
        {"EventCategory", "DatabaseHealth"},
        {"EventType", eventType},
        {"EventTime", eventTime}
      };

      // The ServiceName key is left out entirely while no service name has been set.
      if (ServiceName != null) {
        logProperties["ServiceName"] = ServiceName;
      }

      return logProperties;
    }

    /// <summary>
    /// Each thread sees its own value, which starts false. Setting NoCommit on one thread leaves
    /// every other thread unchanged.
    /// </summary>
    static readonly ThreadLocal<bool> ThreadNoCommit = new ThreadLocal<bool>();

    public static bool NoCommit {
      get { return ThreadNoCommit.Value; }
      set { ThreadNoCommit.Value = value; }
    }

    public static bool ForceDatabaseFailure { get; set; }

    public static bool LogConnectivityChangeToSplunk { get; set; }

    internal static IFmaLog Log = Obrotro.Fma.Sdk.Utilities.Log.BaseFmaLog.WithTransactionId();
    public static void SetLog(IFmaLog log) {
      // Null is rejected, so callers cannot clear the log through this method.
      Log = log ?? throw new ArgumentNullException(nameof(log));
    }

    // Enable all the ODL Performance counters
    public static void EnablePerformanceCounters(string categoryName) {
      PerfMon.Enable(categoryName);
    }

    public static void NoteServiceDisconnected() {
      PerfMon.NoteDbConnected(false);
    }

    public static void SetSlowAccessWarningThresholds(int coreAccessMs = 0, int sdkAccessMs = 0) {
      PerfMon.SetSlowAccessWarningThresholds(coreAccessMs, sdkAccessMs);
    }

    public static string ServiceName { get; set; } = null;
  }
}
