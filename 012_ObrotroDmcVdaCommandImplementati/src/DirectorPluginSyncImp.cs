/*
 * Answers requests for data about the local machine and its user sessions. Window lists, process
 * lists, process and window termination, icons, profile folders and remote-assistance strings come
 * from a per-session COM object reached through a session moniker. Latency, disk and CPU figures
 * come from Windows performance counters, memory use from a native call, protocol and startup
 * timings from WMI, and Group Policy results from two linked event-log queries. Most requests
 * first turn the broker session id into a Windows session id through SessionUtil. Per-process CPU
 * and memory are not read on demand: EnumerateProcesses wakes the nested Performance class, whose
 * 2-second timer fills a shared table until a 5-minute timer clears it, so a call made after an
 * idle period can report zeros.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Timers;
using Obrotro.Dmc.Vda.Command.Interface;
using Obrotro.Dmc.Vda.Common;
using Obrotro.Dmc.Vda.Com;

namespace Obrotro.Dmc.Vda.Command.Implementation
{
    /// <summary>
    /// Class to enum & terminate exe based Apps
    /// </summary>
    public class DirectorPluginSyncImp : IDirectorPluginSyncInterface
    {
        #region Call back methods
        /// <summary>
        /// Turns the broker session key into its string form and maps that to a Windows session id;
        /// the reply carries only that id. No error handling is done here, so any exception from
        /// SessionUtil reaches the caller.
        /// </summary>
        public GetWindowsSessionIdReply GetWindowsSessionId(
            GetWindowsSessionIdPayload payload)
        {
            Log.TraceEntryExit(" GetWindowsSessionId() is called...");

            uint sessionId = SessionUtil.ConvertBrokerSessionIdToWindowsSessionId(payload.BrokerSessionKey.ToString());

            GetWindowsSessionIdReply resultPayload = new GetWindowsSessionIdReply();
            resultPayload.WindowsSessionId = sessionId;

            Log.TraceEntryExit("  GetWindowsSessionId() is returning...");
            return resultPayload;
        }

        public GetIcaLatencyReply GetIcaLatency(GetIcaLatencyPayload payload)
        {
            Log.TraceEntryExit(" GetIcaLatency() is called...");

            int latency = 0;
            // Keeps only the text after the first backslash, so "DOMAIN\alice" becomes "alice",
            // while a name with no backslash is used whole. Upper-casing then gives one cache key,
            // "ALICE", whatever casing the caller sent.
            string sessionIdentifier = (payload.UserName.Contains(@"\")) ? payload.UserName.Substring(payload.UserName.IndexOf(@"\", StringComparison.OrdinalIgnoreCase) + 1) : payload.UserName; 
            sessionIdentifier = sessionIdentifier.ToUpperInvariant();
            bool success = false;
            // On a cache hit the stored counter is read again. If that read throws
            // InvalidOperationException, the entry is dropped and success stays false, so the
            // instance scan below runs and rebuilds the cache entry in the same call.
            if (latencyCounters.ContainsKey(sessionIdentifier))
            {
                try
                {
                    latency = Convert.ToInt32(latencyCounters[sessionIdentifier].NextValue());
                    success = true;
                }
                catch (InvalidOperationException invalidOperationException)
                {
                    Log.TraceErr(invalidOperationException.Message);
                    Log.TraceErr("Removing the performance counter cache for the user({0})", sessionIdentifier);
                    PerformanceCounter value;
                    latencyCounters.TryRemove(sessionIdentifier, out value);
                }
            }

            // Runs on a cache miss or after a failed cached read. If no instance name matches,
            // nothing is cached and the reply carries a latency of 0.
            if (!success)
            {
                PerformanceCounterCategory category = new PerformanceCounterCategory("ICA Session");
                string[] instanceNames = category.GetInstanceNames();
                // Matching is by suffix only, so "ALICE" matches "DOMAIN\XXX(alice)" but not
                // "DOMAIN\XXX(malice2)". The first instance that matches is used, and the loop
                // stops there.
                foreach (string name in instanceNames)
                {
                    // Instance name is Domain\XXX(UserName) for Terminal Serivces
                    // And Domain\XXX(SessionId) for VDI aspect
                    if (name.EndsWith("(" + sessionIdentifier + ")", StringComparison.OrdinalIgnoreCase))
                    {
                        // The counter is opened read-only. Its value is taken right away and the
                        // object is then kept for later calls on the same key.
                        PerformanceCounter latencyCounter = new PerformanceCounter("ICA Session", "Latency - Last Recorded", name, true);
                        latency = Convert.ToInt32(latencyCounter.NextValue());
                        // TryAdd leaves an existing entry in place, so if another thread cached a
                        // counter for this key first, that one is kept and this one is not stored.
                        latencyCounters.TryAdd(sessionIdentifier, latencyCounter);
                        break;
                    }
                }
            }

            Log.TraceEntryExit(" GetIcaLatency() is returning...");
            return new GetIcaLatencyReply { Latency = latency };
        }

        public DiskOperationSpec GetDiskOperationSpec()
        {
            Log.TraceEntryExit(" GetDiskOperationSpec() is called...");

            // Both values come from static "_Total" PhysicalDisk counters shared by every call.
            // Each NextValue therefore reflects the interval since the previous read of that same
            // counter object.
            DiskOperationSpec spec = new DiskOperationSpec();
            spec.AverageDiskTransfersPerSecond = bytesTranxerCounter.NextValue();
            // Convert.ToInt32 on a float rounds to the nearest integer, with ties going to the
            // even value, so 2.5 becomes 2 and 3.5 becomes 4.
            spec.DiskQueueLength = Convert.ToInt32(queueLengthCounter.NextValue());

            Log.TraceEntryExit(" GetDiskOperationSpec() is returning...");
            return spec;
        }

        public MachineMetrics GetMachineMetricValues()
        {
            Log.TraceEntryExit(" GetMachineMetricValues() is called...");

            MEMORYSTATUSEX memStatus = new MEMORYSTATUSEX();
            int percentMemUsage = 0;
            // If GlobalMemoryStatusEx fails, memory use is reported as 0 percent instead of
            // raising an error.
            if (NativeMethods.GlobalMemoryStatusEx(memStatus))
            {
                // Used physical memory as a rounded percentage of total. For example, 16 GB total
                // with 4 GB available gives (16 - 4) / 16 * 100 = 75.
                percentMemUsage =
                    (int)Math.Round((double)(memStatus.ullTotalPhys - memStatus.ullAvailPhys) /
                                    memStatus.ullTotalPhys * 100.0);
            }

            // CPUCounter is static, so each call reports processor time averaged since the
            // previous call on any instance of this class, rounded to an int.
            int percentProcUsage = Convert.ToInt32(CPUCounter.NextValue());

            MachineMetrics metrics = new MachineMetrics
            {
                PercentageMemoryUsage = percentMemUsage,
                PercentageProcessorUsage = percentProcUsage,
            };

            Log.TraceEntryExit(" GetMachineMetricValues() is returned...");
            return metrics;
        }

        public HdxProtocolReply GetHdxProtocol(HdxProtocolPayload payload)
        {
            Log.TraceEntryExit(" GetHdxProtocol() is called...");

            // Starts as an empty string, which is what the caller receives when the query fails,
            // times out or returns no rows.
            HdxProtocolReply reply = new HdxProtocolReply { HdxProtocolValue = string.Empty };
            try
            {
                const string NameSpace = @"root\obrotro\hdx";
                // The Windows session id is put into the query unquoted as a number, while the
                // broker key is quoted and escaped. For Windows session 3 and key abc the result
                // is "... WHERE SessionId = 3 AND SessionKey = 'abc'".
                const string QueryFormat = "SELECT IsHDXProtocolUDP FROM Obrotro_Sessions WHERE SessionId = {0} AND SessionKey = '{1}'";

                string brokerSessionId = payload.SessionId;
                string windowsSessionId = SessionUtil.ConvertBrokerSessionIdToWindowsSessionId(brokerSessionId)
                                              .ToString(CultureInfo.InvariantCulture);

                string query = string.Format(CultureInfo.InvariantCulture, QueryFormat, windowsSessionId, EscapeWqlString(brokerSessionId));

                Log.TraceMsg(" Executing Query: {0}", query);
                ManagementObjectSearcher mos = new ManagementObjectSearcher(NameSpace, query);
                // Sets a 60-second limit on the WMI query so a stalled provider cannot hold this
                // request open indefinitely.
                mos.Options.Timeout = new TimeSpan(0, 0, 60);

                // If more than one row matches, each one overwrites the reply, so the last row
                // returned decides between "UDP" and "TCP".
                foreach (ManagementObject queryObject in mos.Get())
                {
                    bool protocol = Convert.ToBoolean(queryObject.GetPropertyValue("IsHDXProtocolUDP"),
                                                      CultureInfo.InvariantCulture);
                    reply.HdxProtocolValue = protocol ? "UDP" : "TCP";
                    Log.TraceMsg(" Hdx Protocol: {0}", reply.HdxProtocolValue);
                }
            }
            catch (Exception ex)
            {
                Log.TraceMsg(" Exception while querying HDX WMI Provider: \n  {0}", ex.Message);
            }

            Log.TraceEntryExit(" GetHdxProtocol() is returning...");
            return reply;

        }

        public DiskMetrics GetDiskMetrics()
        {
            Log.TraceEntryExit(" GetDiskMetrics() is called...");

            // Reads per-second rates rounded to ints and the average seconds per transfer as a
            // double, all from static "_Total" counters whose intervals run from the previous
            // call.
            DiskMetrics diskMetrics = new DiskMetrics();
            diskMetrics.ReadOperationsPerSec = Convert.ToInt32(diskReadsCounter.NextValue());
            diskMetrics.WriteOperationsPerSec = Convert.ToInt32(diskWritesCounter.NextValue());
            diskMetrics.AverageDiskSecPerTransfer = Convert.ToDouble(diskLatencyCounter.NextValue());

            Log.TraceEntryExit(" GetDiskMetrics() is returned...");
            return diskMetrics;
        }

        public GpuInfo GetGpuInfo()
        {
            Log.TraceEntryExit(" GetGpuStaticMetrics() is called...");

            // Returns null when the shared GPU collector reports no GPU, so callers must handle a
            // null reply.
            GpuInfo gpuInfo = null;
            if (NvidiaGpuMetricCollector.Instance.IsGpuAvailable)
            {
                gpuInfo = NvidiaGpuMetricCollector.Instance.GpuInfo;
            }

            Log.TraceEntryExit(" GetGpuStaticMetrics() is returnning...");
            return gpuInfo;
        }

        public GpuMetrics GetGpuMetrics()
        {
            Log.TraceEntryExit(" GetGpuDynamicMetrics() is called...");

            // Works the same way as GetGpuInfo: null when no GPU is available, otherwise the
            // collector's current metrics object.
            GpuMetrics gpuMetrics = null;
            if (NvidiaGpuMetricCollector.Instance.IsGpuAvailable)
            {
                gpuMetrics = NvidiaGpuMetricCollector.Instance.GpuMetrics;
            }

            Log.TraceEntryExit(" GetGpuDynamicMetrics() is returnning...");
            return gpuMetrics;
        }

        public bool IsGpuAvailable()
        {
            Log.TraceEntryExit(" IsGpuAvailable() is called...");

            bool isGpuAvailable = NvidiaGpuMetricCollector.Instance.IsGpuAvailable;
            
            Log.TraceEntryExit(" IsGpuAvailable() is returnning...");
            return isGpuAvailable;
        }

        /// <summary>
        /// Works in two modes. With no session id it walks every active non-console session and
        /// skips the ones that fail; with a session id it reads one session and rethrows COM
        /// errors. Each ApplicationData entry is copied field by field into a RunningApplication.
        /// </summary>
        public Collection<RunningApplication> EnumerateTasks(EnumerateTasksPayload payload)
        {
            Collection<RunningApplication> runningApps = new Collection<RunningApplication>();
            ApplicationData[] taskList = null;

            string brokerSessionId = payload.SessionId;

            // Task Query triggered when brokerSessionId is null is being deprecated.
            if (string.IsNullOrEmpty(brokerSessionId))
            {
                // The native buffer pointer is declared outside the try block so the finally block
                // can free it whatever happens in between.
                IntPtr ppSessionInfo = IntPtr.Zero;
                Int32 sessionCount = 0;

                try
                {
                    // A zero server handle targets the local server, and version 1 is the only
                    // value WTSEnumerateSessions accepts. A nonzero return means success and fills
                    // a pointer to sessionCount WTS_SESSION_INFO entries.
                    Int32 retval = NativeMethods.WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref ppSessionInfo, ref sessionCount);

                    if (retval != 0)
                    {
                        // The buffer is a packed array, so each entry is read at base + i *
                        // dataSize. For example, the third entry sits at base + 2 * dataSize.
                        Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                        Int64 current = (Int64)ppSessionInfo;

                        for (int i = 0; i < sessionCount; i++)
                        {
                            WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                            current += dataSize;

                            // Skip since we are interested in active sessions on different console
                            if ((si.SessionID == 0) || (si.State != WTS_CONNECTSTATE_CLASS.WTSActive))
                            {
                                // Session 0 and any session not in the WTSActive state, such as a
                                // disconnected one, add nothing to the result.
                                continue;
                            }

                            // Errors are caught per session, so one session that fails with a COM
                            // or argument error is logged and skipped, and the rest are still
                            // collected.
                            try
                            {
                                // taskList is replaced for each session, while runningApps
                                // accumulates entries across all sessions.
                                taskList = GetSessionObject(si.SessionID).GetApplicationData();
                                if (taskList.Length != 0)
                                {
                                    foreach (ApplicationData task in taskList)
                                    {
                                        RunningApplication runApp = new RunningApplication();

                                        runApp.Title = task.title;
                                        runApp.WindowHandle = task.windowHandle;
                                        runApp.Status = task.status;
                                        runApp.ProcessId = task.processId;
                                        runApp.ApplicationType = task.type;
                                        runningApps.Add(runApp);
                                    }
                                }
                            }
                            catch (COMException ex)
                            {
                                Log.TraceErr(string.Format(CultureInfo.InvariantCulture,
                                                                  "Ignoring exception!!!!, Session COM API error: {0}\n{1}",
                                                                  ex.Message, ex.StackTrace));
                            }
                            catch (System.ArgumentException e)
                            {
                                Log.TraceErr(string.Format(CultureInfo.InvariantCulture,
                                                                  "Ignoring exception!!!!, Windows SessionId={0}, Error={1}\n{2}",
                                                                  si.SessionID, e.Message, e.StackTrace));
                            }
                        }
                    }
                    else
                    {
                        // When enumeration fails, the error code is logged in hex and an empty
                        // collection is returned.
                        System.Diagnostics.Trace.TraceError(@"WTSEnumerateSessions failed w/err 0x{0}", retval.ToString("X", CultureInfo.InvariantCulture));
                    }
                }
                finally
                {
                    // Free the memory that was used by the native code for session information     
                    if (ppSessionInfo != IntPtr.Zero)
                    {
                        // Runs even if an exception escapes the loop, so the buffer from
                        // WTSEnumerateSessions is always released once it has been allocated.
                        NativeMethods.WTSFreeMemory(ppSessionInfo);
                    }
                }
            }
            else
            {
                try
                {
                    // In single-session mode a COM failure is logged and rethrown, so the caller
                    // sees the error instead of an empty list.
                    taskList = GetSessionObject(SessionUtil.ConvertBrokerSessionIdToWindowsSessionId(brokerSessionId)).GetApplicationData();
                    if (taskList.Length != 0)
                    {
                        foreach (ApplicationData task in taskList)
                        {
                            RunningApplication runApp = new RunningApplication();

                            runApp.Title = task.title;
                            runApp.WindowHandle = task.windowHandle;
                            runApp.Status = task.status;
                            runApp.ProcessId = task.processId;
                            runApp.ApplicationType = task.type;
                            runningApps.Add(runApp);
                        }
                    }
                }
                catch (COMException ex)
                {
                    Log.TraceErr(string.Format(CultureInfo.InvariantCulture, "Session COM API failed with error: {0}\n{1}",
                                                      ex.Message,
                                                      ex.StackTrace));
                    throw;
                }
            }

            return runningApps;
        }

        /// <summary>
        /// ApplicationId is passed to the session object as a window handle via IntPtr. The reply's
        /// ErrorCode is the status that TerminateWindow returned, where 0 means success.
        /// </summary>
        public EndApplicationReply EndApplication(EndApplicationPayload payload)
        {
            ulong appId = payload.ApplicationId;
            string brokerSessionId = payload.SessionId;

            int status = 0;
            try
            {
                // The session object is bound in the Windows session mapped from the broker id, so
                // the window is looked up and closed inside that session.
                status = GetSessionObject(SessionUtil.ConvertBrokerSessionIdToWindowsSessionId(brokerSessionId)).TerminateWindow(new IntPtr((long)appId));
                if (status != 0)
                {
                    Log.TraceErr(string.Format(CultureInfo.InvariantCulture, "TerminateWindow API failed with error",
                                                      status, brokerSessionId));
                }
            }
            catch (COMException ex)
            {
                Log.TraceErr(string.Format(CultureInfo.InvariantCulture, "Session COM API failed with error: {0}\n{1}",
                                                  ex.Message,
                                                  ex.StackTrace));
            }

            EndApplicationReply reply = new EndApplicationReply();
            reply.ErrorCode = status;
            return reply;
        }

        /// <summary>
        /// Returns the icon bytes the session object gives for the window handle in ApplicationId.
        /// The icon is null when the COM call fails.
        /// </summary>
        public GetApplicationIconReply GetApplicationIcon(GetApplicationIconPayload payload)
        {
            ulong appId = payload.ApplicationId;
            string brokerSessionId = payload.SessionId;

            byte[] icon = null;
            try
            {
                icon = GetSessionObject(
                    SessionUtil.ConvertBrokerSessionIdToWindowsSessionId(brokerSessionId)).GetApplicationIcon(
                        new IntPtr((long)appId));
            }
            catch (COMException ex)
            {
                Log.TraceErr(string.Format(CultureInfo.InvariantCulture, "Session COM API failed with error: {0}\n{1}",
                                                  ex.Message,
                                                  ex.StackTrace));
                icon = null;
            }

            GetApplicationIconReply reply = new GetApplicationIconReply();
            reply.Icon = icon;
            return reply;
        }

        public Collection<RunningProcess> EnumerateProcesses(EnumerateTasksPayload payload)
        {
            // This must run before the table is read: it restarts the 2-second refresh and pushes
            // the 5-minute cleanup back. Figures from a refresh started here appear in later
            // calls, not this one.
            Performance.EnableTimers();
            string brokerSessionId = payload.SessionId;

            uint windowsSessionId = 0;
            ProcessData[] processList = null;
            Collection<RunningProcess> runProcs = new Collection<RunningProcess>();

            windowsSessionId = SessionUtil.ConvertBrokerSessionIdToWindowsSessionId(brokerSessionId);
            // The session id is passed both to bind the session object and as the argument to
            // GetProcessData. This method has no catch, so COM errors reach the caller.
            processList = GetSessionObject(windowsSessionId).GetProcessData(windowsSessionId);

            if (processList.Length != 0)
            {
                foreach (ProcessData process in processList)
                {
                    RunningProcess runProc = new RunningProcess();

                    runProc.ProcessId = process.ProcessId;
                    runProc.ProcessName = process.ProcessName;
                    runProc.SessionId = process.SessionId;
                    runProc.UserName = process.UserName;
                    // Memory is the private working set in KB and CPU is a machine-wide
                    // percentage, both taken from the background table. A process that table has
                    // not sampled yet gets 0 for both.
                    runProc.MemoryPrivateInKB = Performance.GetMemoryUsage(process.ProcessId);
                    runProc.CpuUsagePercent = Performance.GetCpuPercent(process.ProcessId);

                    runProcs.Add(runProc);
                }
            }
            return runProcs;
        }

        /// <summary>
        /// Finds the process's session and ends it through that session's COM object. Session 0 is
        /// refused with UnauthorizedAccessException, and a COM failure gives ErrorCode 0.
        /// </summary>
        public EndProcessReply EndProcess(EndProcessPayload payload)
        {
            int result = 0;
            uint windowsSessionId = 0;

            int processId = payload.ProcessId;

            try
            {
                // ProcessIdToSessionId also returns 0 when the process id is not found, so an
                // unknown process id is refused the same way as a session-0 process.
                windowsSessionId = (uint)ProcessIdToSessionId(processId);
                if (windowsSessionId == 0)
                    throw new UnauthorizedAccessException();
                result = GetSessionObject(windowsSessionId).EndProcess(processId);
            }
            catch (COMException ex)
            {
                Log.TraceErr(string.Format(CultureInfo.InvariantCulture, "Session COM API failed with error: {0}\n{1}",
                                                  ex.Message,
                                                  ex.StackTrace));
                result = 0;
            }
            catch (UnauthorizedAccessException)
            {
                Log.TraceErr(string.Format(CultureInfo.InvariantCulture, "Process ending failed for {0} due to access denied exception", processId));
                result = 0;
                // After logging, a fresh UnauthorizedAccessException is thrown so the caller sees
                // the access-denied case and not an error code.
                throw new UnauthorizedAccessException();
            }
            EndProcessReply payLoadProc = new EndProcessReply();
            payLoadProc.ErrorCode = result;
            return payLoadProc;
        }

        public GetRAConnectionStringReply GetRAConnectionString(GetRAConnectionStringPayload payload)
        {
            string raConnectionString = null;
            // There is no error handling here, so conversion or COM failures propagate to the
            // caller.
            raConnectionString = GetSessionObject(SessionUtil.ConvertBrokerSessionIdToWindowsSessionId(payload.SessionId)).GetRAConnectionString();
            GetRAConnectionStringReply reply = new GetRAConnectionStringReply();
            reply.RAConnectionString = raConnectionString;
            return reply;
        }

        /// <summary>
        /// Makes two passes over the Group Policy operational log. The first finds the user's
        /// newest 4001 event to get its activity id. The second reads every 4016/5016/6016/7016
        /// event with that id and pairs each 4016 start event with its end event by CSE name.
        /// DataState is Success when no activity id is found, Partial after the second pass, and
        /// Failure on any exception.
        /// </summary>
        public GPODataReply GetGPOData(GPODataPayload payload)
        {
            Guid? gpoTaskGuid = null;
            string username = payload.UserName;

            //this is the query which gets activity id for a specific user name for the 4001 device policy event
            const string logSource = @"Microsoft-Windows-GroupPolicy/Operational";

            var records = new List<EventRecord>();
            var gpoData = new Collection<GPOData>();
            var gpoDataState = GPODataState.Success;

            try
            {
                // The user name is embedded through ToXPathStringLiteral. A name holding both
                // quote kinds throws there, and the catch below turns that into a Failure state.
                records = ExecuteEtwQuery(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "*[System/EventID='4001'] and *[EventData/Data/@Name='PrincipalSamName' and EventData/Data ={0}]",
                        ToXPathStringLiteral(username)),
                    logSource).ToList();

                // ToList never yields null, so in practice only the count test matters. With no
                // matching events, the reply has no policies and the state stays Success.
                if (records != null && records.Count() > 0)
                {
                    //sorting for the latest event as there may be multiple records for 1 user logon
                    records.Sort((event1, event2) =>
                    {
                        // Sorting newest first makes records[0] the most recent logon's event. A
                        // record with no TimeCreated would throw here, and that ends in a Failure
                        // state.
                        return event2.TimeCreated.Value.CompareTo(event1.TimeCreated.Value);
                    }); //descending order

                    gpoTaskGuid = records[0] == null ? null : records[0].ActivityId;
                    // The list is emptied so that, when there is no activity id, the loops below
                    // see nothing and the result is an empty policy list.
                    records = new List<EventRecord>();

                    //checking if guid from activity id is there or not and running query based on that ActivityId
                    if (gpoTaskGuid != null)
                    {
                        // Set before the second query runs; nothing later sets it back to Success,
                        // so a completed second pass reports Partial.
                        gpoDataState = GPODataState.Partial;

                        //this is the query which gets details about the cse based on activity id and the respective event type is given
                        //for each cse
                        records = ExecuteEtwQuery(string.Format(CultureInfo.InvariantCulture,
                            "*[System/Correlation/@ActivityID='{{{0}}}'] and *[(System/EventID='4016' or System/EventID='5016' or System/EventID ='6016' or System/EventID ='7016')]",
                            gpoTaskGuid), logSource).ToList();
                    }

                    // Ids are numbered from 1 in the order the 4016 events come back from the log,
                    // one id per start event.
                    uint uniqueId = 1;

                    foreach (var record in records)
                    {
                        // Only 4016 events create entries. Property 1 supplies the CSE name and
                        // property 5 the description.
                        if (record.Id == 4016)
                        {
                            GPOData gpoRecord = new GPOData();
                            gpoRecord.Id = uniqueId;
                            gpoRecord.CseName = record.Properties[1].Value.ToString();
                            gpoRecord.Description = record.Properties[5].Value.ToString();

                            gpoData.Add(gpoRecord);
                            uniqueId++;
                        }
                    }

                    // Each entry takes the first 5016/6016/7016 event whose property 2 equals its
                    // CSE name. If none exists, matchingEntry is null and the next line throws;
                    // the catch then reports Failure and keeps any entries already built.
                    foreach (var record in gpoData)
                    {
                        var matchingEntry =
                            records.Where(
                                eventInstance =>
                                    record.CseName == eventInstance.Properties[2].Value.ToString() &&
                                    (eventInstance.Id == 5016 || eventInstance.Id == 6016 || eventInstance.Id == 7016))
                                .FirstOrDefault();
                        // The casts unbox the event values directly as uint, so a property stored
                        // as any other type throws InvalidCastException and leads to Failure.
                        record.ErrorCode = (uint)matchingEntry.Properties[1].Value;
                        record.Time = (uint)matchingEntry.Properties[0].Value;
                        // 5016 maps to Successful, 6016 to Partial, and any other matched id,
                        // which can only be 7016 here, to Failed.
                        record.State = matchingEntry.Id == 5016
                            ? CSEState.Successful
                            : matchingEntry.Id == 6016 ? CSEState.Partial : CSEState.Failed;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in either pass sets the state to Failure. The user name and
                // whatever policies were built so far are still returned.
                Log.TraceMsg("This error occurred  while retrieving GPO Data records{0}", ex.Message);
                gpoDataState = GPODataState.Failure;
            }

            return new GPODataReply { Policies = gpoData, UserName = payload.UserName, DataState = gpoDataState };
        }

        /// <summary>
        /// implementation of profile load payload received from the director
        /// </summary>
        /// <param name="profileLoadPayload"></param>
        /// <returns></returns>
        public ProfileLoadReply GetProfileLoadData(ProfileLoadPayload profileLoadPayload)
        {
            // The totals start at zero and are summed over all folders. The reply always carries
            // them, even when the state is Failure.
            string brokerSessionId = profileLoadPayload.SessionId;
            ProfileFolderData[] folderList = null;
            Collection<FolderData> foldData = new Collection<FolderData>();
            ProfileDataState profileDataState;
            uint filesCount = 0;
            uint largeFilesCount = 0;
            ulong profileSize = 0;

            try
            {
                folderList =
                    GetSessionObject(SessionUtil.ConvertBrokerSessionIdToWindowsSessionId(brokerSessionId)).
                        GetProfileFolders();

                // An empty folder list is treated as Failure, the same as an exception, and all
                // counts stay 0.
                if (folderList.Length != 0)
                {
                    profileDataState = ProfileDataState.Success;
                    foreach (ProfileFolderData folder in folderList)
                    {
                        FolderData folderObj = new FolderData
                        {
                            FolderName = folder.FolderName,
                            FolderFileCount = folder.FolderFileCount,
                            FolderSize = folder.FolderSize,
                            IsAccessException = folder.IsAccessException
                        };
                        // Only the totals use LargeFileCount; the per-folder FolderData entries do
                        // not carry it.
                        filesCount += folder.FolderFileCount;
                        largeFilesCount += folder.LargeFileCount;
                        profileSize += folder.FolderSize;
                        foldData.Add(folderObj);
                    }
                }
                else
                {
                    profileDataState = ProfileDataState.Failure;
                }
            }
            catch (COMException ex)
            {
                Log.TraceErr(string.Format(CultureInfo.InvariantCulture, "Session COM API failed with error: {0}\n{1}",
                                           ex.Message,
                                           ex.StackTrace));
                profileDataState = ProfileDataState.Failure;
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception while trying to retrieve profile data, exception: {0}", e.Message);
                profileDataState = ProfileDataState.Failure;
            }

            return new ProfileLoadReply
            {
                Folders = foldData,
                FilesCount = filesCount,
                LargeFilesCount = largeFilesCount,
                ProfileSize = profileSize,
                DataState = profileDataState
            };
        }

        /// <summary>
        /// Runs three WMI queries (client, server, then the session's LogonTimings) and returns
        /// client metrics plus server metrics with the LogonTimings results appended. Both states
        /// start as Failure and are raised only when their checks pass.
        /// </summary>
        public StartupMetricsReply GetStartupMetricsData(StartupMetricsPayload startupMetricsPayload)
        {
            Log.TraceEntryExit(" GetStartupMetricsData() is called...");

            StartupMetricsState clientDataState = StartupMetricsState.Failure;
            StartupMetricsState serverDataState = StartupMetricsState.Failure;
            Collection<StartupMetrics> serverStartup = new Collection<StartupMetrics>();
            Collection<StartupMetrics> clientStartup = new Collection<StartupMetrics>();
            Collection<StartupMetrics> upmStartup = new Collection<StartupMetrics>();

            // Shared across the three ParseStartupMetrics calls: the server query stores its end
            // and start times here, and the LogonTimings step and the checks below read them.
            Dictionary<string, DateTime> timeStampDict = new Dictionary<string, DateTime>();

            try
            {
                const string euemClientNamespace = @"root\obrotro\euem";
                const string euemClientQueryFormat = @"SELECT * FROM Obrotro_Euem_ClientStartup where sessionId = {0}";
                const string euemServerQueryFormat = @"SELECT * FROM Obrotro_Euem_ServerStartup where sessionId = {0}";
                // Unlike the other two queries, this one matches on the broker session id as an
                // escaped string, while the client and server queries use the numeric Windows
                // session id.
                const string upmServerQueryFormat = @"SELECT * FROM LogonTimings where SessionId = '{0}' ";
                const string upmServerNamespace = @"root\obrotro\profiles\metrics";
                string brokerSessionId = startupMetricsPayload.SessionId;

                string windowsSessionId = SessionUtil.ConvertBrokerSessionIdToWindowsSessionId(brokerSessionId)
                                              .ToString(CultureInfo.InvariantCulture);

                string euemClientQuery = string.Format(CultureInfo.InvariantCulture, euemClientQueryFormat /*EUEM CLIENT*/, windowsSessionId);
                string euemServerQuery = string.Format(CultureInfo.InvariantCulture, euemServerQueryFormat /*EUEM SERVER*/, windowsSessionId);
                string upmServerQuery = string.Format(CultureInfo.InvariantCulture, upmServerQueryFormat /*UPM SERVER*/, EscapeWqlString(brokerSessionId));

                // Order matters: the server query must run before the LogonTimings query, because
                // only the server branch writes ServerEndTime into timeStampDict.
                clientStartup = ParseStartupMetrics(StringConstants.ClientStartupType, euemClientNamespace, euemClientQuery, timeStampDict);
                serverStartup = ParseStartupMetrics(StringConstants.ServerStartupType, euemClientNamespace, euemServerQuery, timeStampDict);

                // We are using PLSD,GPSD,LESD Timestamps from the EUEM server njc data to calculate the ALSD
                upmStartup = ParseStartupMetrics(StringConstants.UpmServerStartupType, upmServerNamespace, upmServerQuery, timeStampDict);
                // Server metrics come first, followed by the LogonTimings metrics in the order
                // RetrieveUpmStartupMetrics adds them.
                serverStartup = new Collection<StartupMetrics>(serverStartup.Concat(upmStartup).ToList());

                if (clientStartup.Count > 0)
                {
                    clientDataState = StartupMetricsState.Success;
                }

                // Success needs every LogonTimings metric (a count equal to
                // UPMServerStartupMetrics.Length) plus at least one server metric on top of them.
                // If the server row was dropped or over the limit, the state stays Failure.
                if (serverStartup.Count > StringConstants.UPMServerStartupMetrics.Length && upmStartup.Count == StringConstants.UPMServerStartupMetrics.Length)
                {
                    serverDataState = StartupMetricsState.Success;

                    DateTime euemServerStartTime = DateTime.MinValue;

                    // A missing start time is only logged and the state stays Success. A start
                    // time that failed to parse holds DateTime.MinValue, and its year marks the
                    // data as OutdatedData.
                    if (!timeStampDict.TryGetValue(StringConstants.ServerStartTime, out euemServerStartTime))
                    {
                        Log.TraceErr("Could not find EUEM Server Start Time in the dictionary");
                    }
                    else
                    {
                        if (euemServerStartTime.Year == DateTime.MinValue.Year)
                        {
                            serverDataState = StartupMetricsState.OutdatedData;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // States keep whatever values were set before the exception, and any collections
                // already assigned are still returned.
                Log.TraceMsg("Exception while querying EUEM WMI Provider: \n {0} ", e.Message);
            }

            Log.TraceEntryExit(" GetStartupMetricsData() is returning...");

            return new StartupMetricsReply
                {
                    ClientDataState = clientDataState,
                    ServerDataState = serverDataState,
                    ServerStartupMetrics = serverStartup,
                    ClientStartupMetrics = clientStartup,
                    IsReconnected = false // Setting it to FALSE which is the default value, the director will change this & is not_required.
                };
        }

        #endregion

        #region private methods

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again. O'Brien\x becomes O\'Brien\\x. A null value passes through unchanged.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return value == null ? value : value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// XPath 1.0 literals have no escape sequence, so the value is wrapped in whichever quote
        /// it does not contain. O'Brien becomes "O'Brien", null becomes '', and a value holding
        /// both quote kinds throws ArgumentException.
        /// </summary>
        private static string ToXPathStringLiteral(string value)
        {
            string text = value ?? string.Empty;
            if (text.IndexOf('\'') < 0)
            {
                return "'" + text + "'";
            }
            if (text.IndexOf('"') < 0)
            {
                return "\"" + text + "\"";
            }
            throw new ArgumentException("Value cannot be expressed as an XPath string literal.", "value");
        }

        /// <summary>
        /// Runs one WMI query and turns its rows into metrics according to metricsType. Each row
        /// replaces the collection, so the last row wins; no rows or an unknown type give an empty
        /// collection. Any exception is logged and the collection built so far is returned.
        /// </summary>
        private static Collection<StartupMetrics> ParseStartupMetrics(string metricsType, string wmiNamespace, string wmiQuery, Dictionary<string, DateTime> timeStampDict)
        {
            Collection<StartupMetrics> metricsCollection = new Collection<StartupMetrics>();
            Log.TraceMsg(@" Executing WMI Query: {0} for Metrics type: {1}", wmiQuery, metricsType);

            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher(wmiNamespace, wmiQuery);
                mos.Options.Timeout = new TimeSpan(0, 0, 60);

                foreach (ManagementObject queryObject in mos.Get())
                {
                    string[] ClientOrServerStartupMetrics = null;

                    switch (metricsType)
                    {
                        case StringConstants.ClientStartupType:
                            ClientOrServerStartupMetrics = StringConstants.ClientStartupMetrics;
                            metricsCollection = RetrieveEuemStartupMetrics(queryObject, ClientOrServerStartupMetrics);
                            break;

                        case StringConstants.ServerStartupType:
                            ClientOrServerStartupMetrics = StringConstants.ServerStartupMetrics;
                            metricsCollection = RetrieveEuemStartupMetrics(queryObject, ClientOrServerStartupMetrics);
                            // Dictionary.Add throws on a duplicate key, so a second server row
                            // throws here. metricsCollection has already been assigned at that
                            // point, and the catch returns it.
                            timeStampDict.Add(StringConstants.ServerEndTime, RetrieveTimeStamps(queryObject, StringConstants.ServerEndTime));
                            timeStampDict.Add(StringConstants.ServerStartTime, RetrieveTimeStamps(queryObject, StringConstants.ServerStartTime));
                            break;

                        case StringConstants.UpmServerStartupType:
                            ClientOrServerStartupMetrics = StringConstants.UPMServerStartupMetrics;
                            DateTime euemServerEndTime = DateTime.MinValue;

                            // Without a server end time, DateTime.MinValue is passed on. In that
                            // case SSSDCorrection fails validation and is 0, and the
                            // application-launch end falls back to desktopReady.
                            if (!timeStampDict.TryGetValue(StringConstants.ServerEndTime, out euemServerEndTime))
                            {
                                Log.TraceErr("Could not find EUEM Server End Time in the dictionary");
                            }
                            metricsCollection = RetrieveUpmStartupMetrics(queryObject, euemServerEndTime);
                            break;

                        default:
                            Log.TraceErr(@"Invalid Metrics Type: {0} passed, empty collection will be returned", metricsType);
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                Log.TraceMsg(@"Exception while running WMI Query: \n {0} ", exception.Message);
            }

            return metricsCollection;
        }

        /// <summary>
        /// Always tries to produce five metrics in a fixed order: PLSD, GPSD, LESD, ALSD, then
        /// SSSDCorrection. Each one is 0 when its time span fails IsBreakdownDurationValid. An
        /// exception partway through returns fewer entries, which then fails the count check in
        /// GetStartupMetricsData.
        /// </summary>
        private static Collection<StartupMetrics> RetrieveUpmStartupMetrics(ManagementObject managementObject, DateTime euemServerEndTime)
        {
            Collection<StartupMetrics> upmStartupMetrics = new Collection<StartupMetrics>();
            int applicationLaunchStartDuration = 0, sessionSetupEndDateTimeCorrection = 0,
                sessionLogonEndDuration = 0, logonScriptsExecutionDuration = 0, profileLoadSetupDuration =0;

            Log.TraceMsg("Parsing LogonTimings timestamps for UPM Startup Metrics");
            try
            {
                // RetrieveTimeStamps never throws; a missing or bad property comes back as
                // DateTime.MinValue, and the validity checks reject it.
                DateTime logonScriptsStart = RetrieveTimeStamps(managementObject, StringConstants.LogonScriptsStart);
                DateTime logonScriptsEnd = RetrieveTimeStamps(managementObject, StringConstants.LogonScriptsEnd);
                DateTime groupPolicyStart = RetrieveTimeStamps(managementObject, StringConstants.GroupPolicyStart);
                DateTime groupPolicyComplete = RetrieveTimeStamps(managementObject, StringConstants.GroupPolicyComplete);
                DateTime profileLoadStart = RetrieveTimeStamps(managementObject, StringConstants.ProfileLoadStart);
                DateTime upmStart = RetrieveTimeStamps(managementObject, StringConstants.UPMStart);
                DateTime profileLoadEnd = RetrieveTimeStamps(managementObject, StringConstants.ProfileLoaded);
                DateTime desktopReady = RetrieveTimeStamps(managementObject, StringConstants.DesktopReady);
                
                // upmStart is preferred as the start when it parsed, otherwise profileLoadStart is
                // used. For example, upmStart 10:00:00.000 and profileLoadEnd 10:00:02.500 give
                // 2500 ms.
                profileLoadSetupDuration = (upmStart.Year != DateTime.MinValue.Year) 
                                                    ? (IsBreakdownDurationValid(StringConstants.PLSD, upmStart, profileLoadEnd)) 
                                                                                    ? (int)(profileLoadEnd - upmStart).TotalMilliseconds : 0
                                                    : (IsBreakdownDurationValid(StringConstants.PLSD, profileLoadStart, profileLoadEnd))
                                                                                    ? (int)(profileLoadEnd - profileLoadStart).TotalMilliseconds: 0;

                StartupMetrics profileLoadStartupMetrics = new StartupMetrics { MetricName = StringConstants.PLSD, Duration = profileLoadSetupDuration };

                upmStartupMetrics.Add(profileLoadStartupMetrics);

                // Computed from the group policy start and completion times, but stored in the
                // variable named logonScriptsExecutionDuration.
                logonScriptsExecutionDuration = IsBreakdownDurationValid(StringConstants.GPSD, groupPolicyStart, groupPolicyComplete) 
                                                        ? (int)(groupPolicyComplete - groupPolicyStart).TotalMilliseconds : 0;

                StartupMetrics logonScriptsStartupMetrics = new StartupMetrics { MetricName = StringConstants.GPSD, Duration = logonScriptsExecutionDuration };

                upmStartupMetrics.Add(logonScriptsStartupMetrics);

                // Computed from the logon scripts start and end times, but stored in the variable
                // named sessionSetupEndDateTimeCorrection.
                sessionSetupEndDateTimeCorrection = IsBreakdownDurationValid(StringConstants.LESD, logonScriptsStart, logonScriptsEnd) 
                                                        ? (int)(logonScriptsEnd - logonScriptsStart).TotalMilliseconds : 0;

                StartupMetrics logonExecutionStartupMetrics = new StartupMetrics { MetricName = StringConstants.LESD, Duration = sessionSetupEndDateTimeCorrection };

                upmStartupMetrics.Add(logonExecutionStartupMetrics);

                //UPM DLL extrapolates the time, Hence Group Policy Runs Completion date or Profile Is Loaded Date is used
                DateTime applicationLaunchStartDateTime = ((logonScriptsEnd.Year == DateTime.MinValue.Year) 
                                                        ? ((groupPolicyComplete.Year == DateTime.MinValue.Year) 
                                                            ? profileLoadEnd 
                                                            : groupPolicyComplete) 
                                                        : logonScriptsEnd);

                // The launch start falls back in order from logonScriptsEnd to groupPolicyComplete
                // to profileLoadEnd, using whichever comes first with a year other than
                // DateTime.MinValue's.
                Log.TraceMsg("ApplicationLaunchStartDate set to: {0}", applicationLaunchStartDateTime.ToString(CultureInfo.InvariantCulture));

                //EUEM Dll extrapolates the time, Hence Desktop Ready or EUEM Server End Time Time is used
                DateTime applicationLaunchEndDateTime = (desktopReady.Year == DateTime.MinValue.Year) 
                                                        ? euemServerEndTime 
                                                        : ((euemServerEndTime.CompareTo(desktopReady) > 0)
                                                            ? euemServerEndTime 
                                                            : desktopReady);

                // The launch end is the later of euemServerEndTime and desktopReady, or
                // euemServerEndTime alone when desktopReady did not parse.
                Log.TraceMsg("ApplicationLaunchEndDate set to: {0}", applicationLaunchEndDateTime.ToString(CultureInfo.InvariantCulture));

                // For example, a start of 10:00:05 and an end of 10:00:20 give 15000 ms. A span
                // longer than an hour, or an end before the start, gives 0.
                applicationLaunchStartDuration = IsBreakdownDurationValid(StringConstants.ALSD, applicationLaunchStartDateTime, applicationLaunchEndDateTime) 
                                                        ? (int)(applicationLaunchEndDateTime - applicationLaunchStartDateTime).TotalMilliseconds: 0;

                StartupMetrics applicationLaunchStartupMetrics = new StartupMetrics { MetricName = StringConstants.ALSD, Duration = applicationLaunchStartDuration };

                upmStartupMetrics.Add(applicationLaunchStartupMetrics);

                // Counts the time from the server end time to desktopReady. It is 0 when
                // desktopReady is earlier than the server end time or either value is missing.
                sessionLogonEndDuration = IsBreakdownDurationValid(StringConstants.SSSDCorrection, euemServerEndTime, desktopReady)
                                                        ? (int)(desktopReady - euemServerEndTime).TotalMilliseconds : 0;

                StartupMetrics sessionSetupCorrectionMetric = new StartupMetrics { MetricName = StringConstants.SSSDCorrection, Duration = sessionLogonEndDuration };

                upmStartupMetrics.Add(sessionSetupCorrectionMetric);
            }
            catch (Exception exception)
            {
                Log.TraceMsg("Exception while parsing UPM Timestamps: \n {0} ", exception.Message);
            }

            Log.TraceMsg("Returning UPM Startup Metrics");
            return upmStartupMetrics;
        }

        /// <summary>
        /// A span is accepted only if both dates parsed, start is not after end, and the gap is at
        /// most 60 minutes. 10:00 to 11:00 passes, 10:00 to 11:00:01 fails, and equal times pass
        /// with a duration of 0. Rejected spans are logged using the current culture.
        /// </summary>
        private static bool IsBreakdownDurationValid(string metricType, DateTime startDate, DateTime endDate)
        {
            const int SixtyMinutesOrOneHourInMinutes = 60;

            if ((startDate.CompareTo(endDate) <= 0)
                        && (startDate.Year != DateTime.MinValue.Year)
                        && (endDate.Year != DateTime.MinValue.Year)
                        && ((endDate - startDate).TotalMinutes <= SixtyMinutesOrOneHourInMinutes))
            {
                return true;
            }

            Log.TraceMsg(@"One or more checks on breakdown failed for {0} with startDate: {1} and endDate: {2}", 
                                            metricType, 
                                            startDate.ToString(CultureInfo.CurrentCulture), 
                                            endDate.ToString(CultureInfo.CurrentCulture));

            return false;
        }

        /// <summary>
        /// All or nothing: any metric above 3600000 ms (one hour) discards the whole row and
        /// returns an empty collection, while exactly 3600000 is kept. A missing or non-numeric
        /// property throws, and ParseStartupMetrics catches it.
        /// </summary>
        private static Collection<StartupMetrics> RetrieveEuemStartupMetrics(ManagementObject managementObject, string[] metricsList)
        {
            const int MaximumStartupMetricAllowedInMilliSeconds = 3600000;
            Collection<StartupMetrics> collectionMetrics = new Collection<StartupMetrics>();

            foreach (string metricName in metricsList)
            {
                StartupMetrics metrics = new StartupMetrics
                    {
                        MetricName = metricName,
                        Duration = int.Parse(managementObject.GetPropertyValue(metricName).ToString(), CultureInfo.InvariantCulture)
                    };
                if(metrics.Duration > MaximumStartupMetricAllowedInMilliSeconds)
                {
                    return new Collection<StartupMetrics>(); // Empty Collection
                }
                collectionMetrics.Add(metrics);
            }
            return collectionMetrics;
        }

        /// <summary>
        /// Converts a WMI DMTF datetime string to local time and then to UTC. Any failure,
        /// including a missing property, is logged and returns DateTime.MinValue, which callers
        /// detect by comparing the year.
        /// </summary>
        private static DateTime RetrieveTimeStamps(ManagementObject managementObject, string propertyName)
        {
            DateTime timestamp = DateTime.MinValue;
            try
            {
                timestamp =
                    (ManagementDateTimeConverter.ToDateTime(managementObject.GetPropertyValue(propertyName).ToString()).ToUniversalTime());
            }
            catch (Exception e)
            {
                Log.TraceErr(@"Exception while parsing timestamp : {0} from managementObject: {1}. Exception: {2}",
                                        propertyName, managementObject.ToString(), e.ToString());
            }
            return timestamp;
        }

        /// <summary>
        /// Reads every matching event into a list before returning. A log with no match gives an
        /// empty list, and query or access errors propagate to the caller.
        /// </summary>
        private static IEnumerable<EventRecord> ExecuteEtwQuery(string query, string logSource)
        {
            List<EventRecord> records = new List<EventRecord>();
            var reader = new EventLogReader(new System.Diagnostics.Eventing.Reader.EventLogQuery(logSource, PathType.LogName, query));
            var eventRecord = reader.ReadEvent();
            while (eventRecord != null)
            {
                records.Add(eventRecord);
                eventRecord = reader.ReadEvent();
            }
            return records;
        }

        #endregion

        #region private medthods
        /// <summary>
        /// Converts the ProcessId into Windows SessionId
        /// </summary>
        /// <param name="processId"> 
        /// processId of the process under reference.
        /// </param>
        /// <returns>
        /// SessionId of the process with specified processId
        /// </returns>
        private static int ProcessIdToSessionId(int processId)
        {
            uint WTS_ANY_SERVER = 4294967294; //0xFFFFFFFE

            IntPtr ppProcessInfo = IntPtr.Zero;
            Int32 sessionCount = 0;
            // Level 0 asks for WTS_PROCESS_INFO entries, and the same level is passed to
            // WTSFreeMemoryEx below.
            Int32 dwLevel = 0;
            int currSessionId = 0;
            uint sessionId = 0;

            // On failure the error is only traced and sessionCount stays 0, so the loop is skipped
            // and 0 is returned, which EndProcess refuses.
            if (!NativeMethods.WTSEnumerateProcessesEx(IntPtr.Zero, ref dwLevel, (int)WTS_ANY_SERVER, ref ppProcessInfo, ref sessionCount))
            {
                Trace.TraceError(@"WTSEnumerateProcessesEx failed w/err 0x" + Marshal.GetLastWin32Error().ToString("X", CultureInfo.InvariantCulture));
            }

            // The start address is kept because ppProcessInfo is advanced inside the loop, and the
            // free call needs the original pointer.
            IntPtr pSessionInfo = ppProcessInfo;

            // Despite its name, sessionCount here holds the number of process entries. Each step
            // moves the pointer forward by one struct size.
            for (int i = 0; i < sessionCount; i++)
            {
                WTS_PROCESS_INFO procInfo = new WTS_PROCESS_INFO();
                procInfo = (WTS_PROCESS_INFO)Marshal.PtrToStructure(ppProcessInfo, typeof(WTS_PROCESS_INFO));

                // The first entry whose process id matches supplies the session id. If no entry
                // matches, 0 is returned.
                if (procInfo.ProcessID == processId)
                {
                    sessionId = (uint)procInfo.SessionID;
                    break;
                }

                ppProcessInfo = (IntPtr)((Int64)ppProcessInfo + Marshal.SizeOf(procInfo));
            }

            NativeMethods.WTSFreeMemoryEx(dwLevel, pSessionInfo, sessionCount);
            return (int)sessionId;
        }

        private static ISessionObject GetSessionObject(uint windowsSessionId)
        {
            // The session moniker asks COM to create the class in the given Windows session, for
            // example "Session:3!clsid:{...}", so the object works inside that user's session.
            string FORMAT_STRING = "Session:{0}!clsid:{1}";
            String clsid = "{7208BD48-B348-4A35-B870-EAD2CDF1670B}";
            IClassFactory icf = (IClassFactory)Marshal.BindToMoniker(String.Format(CultureInfo.InvariantCulture,
                                                                                   FORMAT_STRING,
                                                                                   windowsSessionId,
                                                                                   clsid));
            IntPtr ppvObject = IntPtr.Zero;
            Guid riid = new Guid("00000000-0000-0000-C000-000000000046"); // IID_IUnknown
            // Asks the class factory for IUnknown. A non-zero HRESULT is only logged before the
            // pointer is wrapped.
            Int32 retval = icf.CreateInstance(IntPtr.Zero, ref riid, ref ppvObject);

            if (retval != 0)
            {
                Log.TraceErr("GetSessionObject failed with error:{0}", retval);
            }
            // GetObjectForIUnknown returns a runtime wrapper that holds its own reference, so the
            // reference from CreateInstance is released right after.
            var sessionObject = (ISessionObject)Marshal.GetObjectForIUnknown(ppvObject);
            Marshal.Release(ppvObject);
            return sessionObject;
        }
        #endregion

        /// <summary>
        /// Static state shared by all requests. The static constructor starts both timers on first
        /// use. RefreshCounters samples every process every 2 seconds into counterTable,
        /// CleanupCounters clears everything and stops both timers after 5 minutes, and
        /// EnableTimers restarts the cycle.
        /// </summary>
        internal static class Performance
        {
            /// <summary>
            /// perfTimer also serves as the lock object in RefreshCounters.
            /// </summary>
            private static Timer perfTimer = new Timer();
            private static Timer cleanupTimer = new Timer();
            /// <summary>
            /// Maps process id to the latest CPU percent and private memory in KB. It is written by
            /// the timer thread and read by the request threads, hence the concurrent dictionary.
            /// </summary>
            private static ConcurrentDictionary<Int64, TimedPerformanceCounter> counterTable = new ConcurrentDictionary<Int64, TimedPerformanceCounter>();
            /// <summary>
            /// Keyed by counter instance name. It holds each process's previous "% Processor Time"
            /// sample, since a rate needs two samples taken at different times.
            /// </summary>
            private static readonly ConcurrentDictionary<string, CounterSample> previousCPUCounterSample = new ConcurrentDictionary<string, CounterSample>();

            static Performance()
            {
                Initialize();
            }

            private static void Initialize()
            {
                // System.Timers.Timer raises Elapsed on thread-pool threads, so these handlers can
                // run alongside each other and alongside the request methods.
                perfTimer.Elapsed += new ElapsedEventHandler(RefreshCounters);
                perfTimer.AutoReset = true;
                perfTimer.Interval = 2000; // 2 seconds
                perfTimer.Enabled = true;

                cleanupTimer.Elapsed += new ElapsedEventHandler(CleanupCounters);
                cleanupTimer.AutoReset = true;
                cleanupTimer.Interval = 300000; // 5 minutes
                cleanupTimer.Enabled = true;
            }

            /// <summary>
            /// Turns refresh back on and restarts the 5-minute countdown, so cleanup happens only
            /// after 5 minutes with no calls.
            /// </summary>
            internal static void EnableTimers()
            {
                //start refreshing the counter values every 2 seconds
                Log.TraceMsg("Enabling the performance timer and resetting cleanup timer to 5 min ");
                perfTimer.Enabled = true;

                //reset clean-up timer to be 5 min for every get processes call as in meaning 5 min clean-up timer
                ResetCleanupTimer();
            }

            private static void ResetCleanupTimer()
            {
                Log.TraceMsg("Resetting cleanup timer to 5 min");
                // Setting Interval on an enabled System.Timers.Timer restarts its countdown, so
                // each call pushes cleanup a full 5 minutes later.
                cleanupTimer.Interval = 300000; // 5 minutes
                cleanupTimer.Enabled = true;
            }

            private static void DisableTimers()
            {
                Log.TraceMsg("Disabling performance and clean up timers");
                perfTimer.Enabled = false;
                cleanupTimer.Enabled = false;
            }

            /// <summary>
            /// Runs on each 2-second tick. A non-blocking lock attempt makes an overlapping tick
            /// return at once, and the timer is disabled during the refresh so ticks do not pile
            /// up.
            /// </summary>
            private static void RefreshCounters(Object source, ElapsedEventArgs e)
            {
                bool lockTaken = false;
                Log.TraceMsg("Refreshing counters and disabling 2 sec timer");
                try
                {
                    System.Threading.Monitor.TryEnter(perfTimer, ref lockTaken);
                    if (lockTaken)
                    {
                        perfTimer.Enabled = false;
                    }
                    else
                    {
                        return;
                    }

                    // ReadCategory takes one snapshot of every counter for every process instance,
                    // so CPU and memory come from the same moment.
                    PerformanceCounterCategory Category = new PerformanceCounterCategory("Process");
                    try
                    {
                        InstanceDataCollectionCollection dataCollection = Category.ReadCategory();
                        // Instance names come from a separate call, so a process may appear or
                        // exit in between. The Contains checks skip any name that is missing from
                        // one of the three collections.
                        string[] instNames = Category.GetInstanceNames();

                        InstanceDataCollection processIdCollection = dataCollection["ID Process"];
                        InstanceDataCollection cpuCollection = dataCollection["% Processor Time"];
                        InstanceDataCollection memoryCollection = dataCollection["Working Set - Private"];

                        foreach (string name in instNames)
                        {
                            if (processIdCollection.Contains(name) && cpuCollection.Contains(name) && memoryCollection.Contains(name))
                            {
                                InstanceData processIdInstance = processIdCollection[name];
                                InstanceData cpuInstance = cpuCollection[name];
                                InstanceData memoryInstance = memoryCollection[name];

                                Int64 processId = processIdInstance.RawValue;
                                // The raw private working set in bytes is converted to KB, so
                                // 52,428,800 bytes becomes 51200.
                                Int32 memoryUsage = Convert.ToInt32(memoryInstance.Sample.RawValue / 1024);
                                CounterSample previousCounterSample;
                                double cpuResults;
                                // With a stored sample, the CPU rate is computed over the interval
                                // since the last refresh and the stored sample is replaced. The
                                // first time a name is seen, there is no earlier sample to compare
                                // against.
                                if (previousCPUCounterSample.TryGetValue(name, out previousCounterSample))
                                {
                                    cpuResults = CounterSample.Calculate(previousCounterSample, cpuInstance.Sample);
                                    previousCPUCounterSample.TryUpdate(name, cpuInstance.Sample, previousCounterSample);
                                }
                                else
                                {
                                    cpuResults = CounterSample.Calculate(cpuInstance.Sample);
                                    previousCPUCounterSample.TryAdd(name, cpuInstance.Sample);
                                }
                                // "% Processor Time" counts each core separately, so a busy
                                // process can exceed 100. Dividing by the core count gives a
                                // machine-wide share: 150 on 4 cores becomes 37.
                                Int32 cpuUsage = (Int32)(cpuResults / Environment.ProcessorCount);

                                TimedPerformanceCounter counter;
                                // An existing entry is updated in place. A new process id gets a
                                // new entry.
                                if (counterTable.TryGetValue(processId, out counter))
                                {
                                    counter.cpu = cpuUsage;
                                    counter.memory = memoryUsage;
                                }
                                else
                                {
                                    TimedPerformanceCounter newCounter = new TimedPerformanceCounter(cpuUsage, memoryUsage);
                                    counterTable.TryAdd(processId, newCounter);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // we are done with refreshing the counters;
                        // re-enable the 2 sec timer only while the
                        // clean-up timer is still running
                        if (cleanupTimer.Enabled)
                        {
                            perfTimer.Enabled = true;
                        }
                    }
                }
                finally
                {
                    if (lockTaken) System.Threading.Monitor.Exit(perfTimer);
                }

                
            }

            /// <summary>
            /// Clears both tables and stops both timers. Until the next EnableTimers call,
            /// GetCpuPercent and GetMemoryUsage return 0.
            /// </summary>
            private static void CleanupCounters(Object source, ElapsedEventArgs e)
            {
                Log.TraceMsg("Cleaning up dictionary and stopping refreshing (5 min)");
                counterTable.Clear();
                previousCPUCounterSample.Clear();
                DisableTimers();
            }

            /// <summary>
            /// Returns 0 for a process id that is not in the table, whether it has not been sampled
            /// yet or the table was cleared.
            /// </summary>
            internal static Int32 GetCpuPercent(Int32 processId)
            {
                Int32 result = 0;
                if (counterTable.ContainsKey(processId))
                {
                    result = counterTable[processId].cpu;
                }
                return result;
            }

            internal static Int32 GetMemoryUsage(Int32 processId)
            {
                Int32 result = 0;
                if (counterTable.ContainsKey(processId))
                {
                    result = counterTable[processId].memory;
                }
                return result;
            }
        }

        /// <summary>
        /// A mutable holder for one process's latest values. RefreshCounters overwrites it in place
        /// on every tick.
        /// </summary>
        internal class TimedPerformanceCounter
        {
            internal Int32 cpu { get; set; }
            internal Int32 memory { get; set; }

            public TimedPerformanceCounter(Int32 cpuCounter, Int32 memoryCounter)
            {
                cpu = cpuCounter;
                memory = memoryCounter;
            }
        }

        /// <summary>
        /// The ICA latency counter cache, keyed by the upper-cased user name or session id that
        /// GetIcaLatency extracts.
        /// </summary>
        private static readonly ConcurrentDictionary <string, PerformanceCounter> latencyCounters = new ConcurrentDictionary<string, PerformanceCounter>();
        /// <summary>
        /// Static counters are created once for the class. Each keeps its own previous sample, so
        /// NextValue averages over the time since that object's last read.
        /// </summary>
        private static readonly PerformanceCounter bytesTranxerCounter = new PerformanceCounter("PhysicalDisk", "Avg. Disk sec/Transfer", "_Total", true);
        private static readonly PerformanceCounter queueLengthCounter = new PerformanceCounter("PhysicalDisk", "Current Disk Queue Length", "_Total", true);
        private static readonly PerformanceCounter CPUCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        private static readonly PerformanceCounter diskReadsCounter = new PerformanceCounter("PhysicalDisk", "Disk Reads/sec", "_Total");
        private static readonly PerformanceCounter diskWritesCounter = new PerformanceCounter("PhysicalDisk", "Disk Writes/sec", "_Total");
        /// <summary>
        /// This reads the same counter as bytesTranxerCounter but through its own object, so
        /// GetDiskMetrics and GetDiskOperationSpec each measure from their own previous read.
        /// </summary>
        private static readonly PerformanceCounter diskLatencyCounter = new PerformanceCounter("PhysicalDisk", "Avg. Disk sec/Transfer", "_Total");
   }
}
