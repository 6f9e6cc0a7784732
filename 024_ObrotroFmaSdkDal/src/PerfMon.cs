/*
 * Wraps optional Windows performance counters for database transaction rate, error rate, average
 * transaction time and connection state, and logs transactions that run longer than configured
 * thresholds. Enable creates the single shared counter set; while it is null, every TimeAction
 * just runs the action untimed and the Note methods do nothing. Each TimeAction takes a start
 * timestamp, runs the action, and in a finally block hands the elapsed ticks to UpdateTxTime,
 * which adds them to a per-thread total. Only a call marked complete pushes that total into the
 * counters, checks it against the thresholds and resets it, so several timed steps on one thread
 * count as one transaction.
 */
using System;
using System.Diagnostics;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.Dal
{
    internal sealed class PerfMon : IDisposable
    {
        /// <summary>
        /// Stays null if Enable was never called or the constructor threw, which turns all timing
        /// off.
        /// </summary>
        private static PerfMon Counters;
        /// <summary>
        /// ThreadStatic, so each thread sums its own elapsed ticks across calls until a complete
        /// call flushes them.
        /// </summary>
        [ThreadStatic] private static long TxTime;

        private readonly PerformanceCounter DbConnected;
        private readonly PerformanceCounter TxRate;
        private readonly PerformanceCounter TxErrorRate;
        private readonly PerformanceCounter TxAvgTime;
        private readonly PerformanceCounter TxAvgTimeBase;
        /// <summary>
        /// Zero means slow-access checks are off; UpdateTxTime tests this before comparing
        /// durations.
        /// </summary>
        private static long TicksPerMs;
        /// <summary>
        /// Null when that kind of check is disabled; the lifted comparison in UpdateTxTime then
        /// never reports it.
        /// </summary>
        private static long? MaxCoreAccessDurationTicks;
        private static long? MaxSdkAccessDurationTicks;

        private PerfMon(string categoryName)
        {
            // The final false opens each counter as writable, which the RawValue and Increment
            // calls require.
            this.DbConnected =
                new PerformanceCounter(categoryName, "Database Connected", false);
            this.TxRate =
                new PerformanceCounter(categoryName, "Database Transactions/sec", false);
            this.TxErrorRate =
                new PerformanceCounter(categoryName, "Database Transaction Errors/sec", false);
            this.TxAvgTime =
                new PerformanceCounter(categoryName, "Database Avg. Transaction Time", false);
            // Paired with TxAvgTime: UpdateTxTime adds elapsed ticks to that counter and 1 to this
            // one, so their ratio is the average transaction time.
            this.TxAvgTimeBase =
                new PerformanceCounter(categoryName, "Database Avg. Transaction Time Base", false);
        }

        public void Dispose()
        {
            this.DbConnected.Dispose();
            this.TxRate.Dispose();
            this.TxErrorRate.Dispose();
            this.TxAvgTime.Dispose();
            this.TxAvgTimeBase.Dispose();
        }

        internal static void Enable(string categoryName)
        {
            try
            {
                // A failure here is only logged and leaves Counters null, so startup continues
                // without counters.
                Counters = new PerfMon(categoryName);
            }
            catch (Exception ex)
            {
                // Log failure but continue
                DALRuntime.Log.TraceErr("ERROR: DALRuntime: Performance counter initialization failed: {0}", ex);
            }
        }

        internal static void SetSlowAccessWarningThresholds(int coreAccessMs, int sdkAccessMs)
        {
            if (coreAccessMs < 0)
            {
                throw new ArgumentOutOfRangeException("coreAccessMs", "Threshold cannot be negative");
            }

            if (sdkAccessMs < 0)
            {
                throw new ArgumentOutOfRangeException("sdkAccessMs", "Threshold cannot be negative");
            }

            // Negative values were rejected above, so this means both are zero and all slow-access
            // logging is switched off.
            if (coreAccessMs <= 0 && sdkAccessMs <= 0)
            {
                TicksPerMs = 0;
                MaxCoreAccessDurationTicks = null;
                MaxSdkAccessDurationTicks = null;
                return;
            }

            // If Stopwatch.Frequency is 10,000,000, TicksPerMs is 10,000 and a 500ms core
            // threshold becomes 5,000,000 ticks; the int times long product is computed as long.
            TicksPerMs = Stopwatch.Frequency / 1000;
            MaxCoreAccessDurationTicks = coreAccessMs > 0 ? coreAccessMs * TicksPerMs : (long?) null;
            MaxSdkAccessDurationTicks = sdkAccessMs > 0 ? sdkAccessMs * TicksPerMs : (long?) null;
        }

        internal static T TimeAction<T>(string txName, bool isSdkGet, Func<T> action,
                                        bool isComplete, IFmaLog log, IFmaLog splunkLog)
        {
            if (Counters != null)
            {
                // Declared outside the try so the finally block can read it.
                long startTime = 0L;

                try
                {
                    startTime = Stopwatch.GetTimestamp();
                    return action();
                }
                finally
                {
                    UpdateTxTime(txName, isSdkGet, startTime, isComplete, log, splunkLog);
                }
            }

            return action();
        }

        /// <summary>
        /// The caller chooses isComplete; elapsed time is added to the thread's total even if the
        /// action throws.
        /// </summary>
        internal static void TimeAction(string txName, Action action,
                                        bool isComplete, IFmaLog log, IFmaLog splunkLog)
        {
            if (Counters != null)
            {
                long startTime = 0L;

                try
                {
                    startTime = Stopwatch.GetTimestamp();
                    action();
                }
                finally
                {
                    UpdateTxTime(txName, false, startTime, isComplete, log, splunkLog);
                }

                return;
            }

            action();
        }

        /// <summary>
        /// Counts the transaction as complete only when the action returns normally; on an
        /// exception its time stays in TxTime and is added to the next complete call on this
        /// thread.
        /// </summary>
        internal static void TimeAction(string txName, Action action, IFmaLog log, IFmaLog splunkLog)
        {
            if (Counters != null)
            {
                bool isComplete = true;
                long startTime = 0L;

                try
                {
                    startTime = Stopwatch.GetTimestamp();
                    action();
                    return;
                }
                catch
                {
                    isComplete = false;
                    throw;
                }
                finally
                {
                    UpdateTxTime(txName, false, startTime, isComplete, log, splunkLog);
                }
            }

            action();
        }

        internal static void NoteDbConnected(bool isConnected)
        {
            if (Counters != null)
            {
                // Used as a gauge: 1 while connected, 0 otherwise.
                Counters.DbConnected.RawValue = isConnected ? 1 : 0;
            }
        }

        internal static void NoteFailedTx()
        {
            if (Counters != null)
            {
                Counters.TxErrorRate.Increment();
            }
        }

        private static void UpdateTxTime(string txName, bool isSdkGet, long startTime,
                                         bool isComplete, IFmaLog log, IFmaLog splunkLog)
        {
            long endTime = Stopwatch.GetTimestamp();
            // Adds to the thread's running total rather than replacing it, so earlier incomplete
            // calls are included.
            TxTime += endTime - startTime;

            if (isComplete)
            {
                // The counters are shared across threads and each += is a separate read and write,
                // so the three updates are made under one lock.
                lock (Counters)
                {
                    Counters.TxAvgTime.RawValue += PerfMon.TxTime;
                    Counters.TxAvgTimeBase.RawValue += 1;
                    Counters.TxRate.RawValue += 1;
                }

                if (TicksPerMs > 0L)
                {
                    string slowAccessMessage = null;
                    long maxDurationTicks = 0L;

                    if (isSdkGet)
                    {
                        // If the SDK threshold is null this comparison is false, so only the core
                        // check can fire when just that one is enabled.
                        if (TxTime > MaxSdkAccessDurationTicks)
                        {
                            slowAccessMessage = "Slow SDK database access";
                            maxDurationTicks = MaxSdkAccessDurationTicks.Value;
                        }
                    }
                    else
                    {
                        if (TxTime > MaxCoreAccessDurationTicks)
                        {
                            slowAccessMessage = "Slow database access";
                            maxDurationTicks = MaxCoreAccessDurationTicks.Value;
                        }
                    }

                    if (slowAccessMessage != null)
                    {
                        // For example 7,500,000 ticks at 10,000 ticks per millisecond gives 750ms;
                        // integer division drops any fraction.
                        long accessDurationMs = TxTime/TicksPerMs;
                        long maxDurationMs = maxDurationTicks/TicksPerMs;

                        log.TraceErr("{0}: {1}, transaction duration {2}ms > warning threshold {3}ms",
                                     txName, slowAccessMessage, accessDurationMs, maxDurationMs);

                        // The text warning above is always written; the structured entry only when
                        // this log traces errors.
                        if (splunkLog.IsTracingError())
                        {
                            var props = DALRuntime.PropertiesForLog("SlowDBAccess", DateTime.UtcNow);
                            props["TransactionName"] = txName;
                            props["TransactionDurationMs"] = accessDurationMs;
                            props["WarningThresholdMs"] = maxDurationMs;
                            props["IsSdkGet"] = isSdkGet;

                            splunkLog.WithProperties(props).TraceErr(slowAccessMessage);
                        }
                    }
                }

                // Reset only after a complete call, which ends the accumulated transaction for
                // this thread.
                TxTime = 0L;
            }
        }
    }
}
