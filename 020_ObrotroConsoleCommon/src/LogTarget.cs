/*
 * Sends trace messages from the ILogTarget methods to sinks chosen from application settings:
 * console, debug, a log file and a CDF trace recorder. The constructor gets the CDF module
 * identity from a trace module type and passes Init a lookup over the supplied configuration. Init
 * builds the sink array and the base source module under a lock. Each trace call uses the base
 * module, asks each sink whether it accepts the category and level, formats the text at most once
 * and hands it on. Exceptions from setup, formatting and sink output are caught and discarded.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Obrotro.Diagnostics;
using Obrotro.Diagnostics.Recorder.Cdf;

namespace Obrotro.Console.Common {

    /// <summary>
    /// Log instance that writes CDF trace and debug output. References a log source module.
    /// </summary>
    internal sealed class LogTarget : ILogTarget {

        /// <summary>
        /// Stays null until Init builds it. Every message is attributed to it, because the public
        /// methods pass no module of their own.
        /// </summary>
        private LogSourceModule _baseSourceModule;
        private bool _includeLocationInfo;
        /// <summary>
        /// Starts empty, so a trace made without a successful Init finds no sinks. Init replaces
        /// the whole array instead of changing it, so Trace always iterates one complete set.
        /// </summary>
        private LogSink[] _traceSinks = new LogSink[0];
        private readonly object _lockObject = new object();

        /// <summary>
        /// Reads a simple sink's maximum level from the prefix plus "Level", so "LogToFile" reads
        /// "LogToFileLevel". A missing or non-integer value keeps the default of 5. The value comes
        /// from the process's default app settings through ConfigurationManager, not from the
        /// Configuration passed to the constructor.
        /// </summary>
        private static int GetLogLevelFromConfig(string configPrefix) {
            int logLevel = 5;
            int configuredLevel;
            if (int.TryParse(ConfigurationManager.AppSettings[configPrefix + "Level"], NumberStyles.Integer,
                             CultureInfo.CurrentCulture, out configuredLevel)) {
                logLevel = configuredLevel;
            }
            return logLevel;
        }

        /// <summary>
        /// Initializes a new instance of the LogTarget class.
        /// </summary>
        /// <param name="cdfTraceModule">the CDF trace module that this application will log to</param>
        /// <param name="baseModuleName">the base module name that log outputs to other targets will pick up, used when NOT logging to CDF</param>
        /// <param name="appConfig">used to look up the logging configuration settings</param>
        public LogTarget(Type cdfTraceModule, string baseModuleName, Configuration appConfig) {

            if (appConfig == null) {
                throw new ArgumentNullException("appConfig");
            }

            LogSourceModule instanceTraceModule = new LogSourceModule(baseModuleName, cdfTraceModule);

            Init(baseModuleName, instanceTraceModule.CdfModuleName, instanceTraceModule.CdfModuleGuid,
                 CreateConfigurationAdapter(appConfig));
        }

        /// <summary>
        /// Turns the supplied configuration's appSettings into a key lookup. A missing key yields
        /// null, so each "1" == lookup test below is false for an unset key.
        /// </summary>
        private static Func<string, string> CreateConfigurationAdapter(Configuration appConfig) {
            return x => {
                KeyValueConfigurationElement element = appConfig.AppSettings.Settings[x];
                return (element == null) ? null : element.Value;
            };
        }

        private void Init(string baseModuleName, string cdfModuleName, string cdfModuleGuid, Func<string, string> appSettings) {

            lock (_lockObject) {

                List<LogSink> traceSinks = new List<LogSink>();

                // Sinks are built only while no base module exists. Otherwise the empty list below
                // becomes the sink array.
                if (_baseSourceModule == null) {

                    try {

                        bool overwriteLogFile = false;
                        bool logCDF = false;

                        // Each switch must be exactly the string "1", so values such as "true"
                        // leave the sink off.
                        if ("1" == appSettings("LogToConsole")) {
                            traceSinks.Add(new ConsoleLogSink(GetLogLevelFromConfig("LogToConsole")));
                        }

                        if ("1" == appSettings("LogToDebug")) {
                            traceSinks.Add(new DebugLogSink(GetLogLevelFromConfig("LogToDebug")));
                        }

                        if ("1" == appSettings("LogToCDF")) {
                            traceSinks.Add(new CdfLogSink());
                            logCDF = true;
                        }

                        if ("1" == appSettings("OverwriteLogFile")) {
                            overwriteLogFile = true;
                        }

                        // A non-empty file name alone turns on the file sink. No LogToFile switch
                        // is read, but the file sink's level still comes from LogToFileLevel.
                        string logFileName = appSettings("LogFileName");

                        if (!string.IsNullOrEmpty(logFileName)) {

                            try {
                                // Expands references such as %TEMP%. If expansion fails, the name
                                // is used as written.
                                logFileName = Environment.ExpandEnvironmentVariables(logFileName);
                            } catch (Exception) { /* not a problem if this fails for some reason */ }

                            traceSinks.Add(new FileLogSink(GetLogLevelFromConfig("LogToFile"), logFileName, overwriteLogFile));

                        }

                        // With no sink configured, CDF becomes the fallback unless LogToCDF is
                        // exactly "0". An absent key gives null, which is not "0", so a
                        // configuration with no logging settings at all still logs to CDF.
                        if ((0 == traceSinks.Count) && ("0" != appSettings("LogToCDF"))) {

                            traceSinks.Add(new CdfLogSink());
                            logCDF = true;
                        }

                        _includeLocationInfo = "1" == appSettings("LogLocation");

                        // The CDF-backed source module, which owns a recorder, is used only when a
                        // CDF sink exists and a CDF module GUID is known. Otherwise the plain
                        // module name is used and there is no recorder.
                        _baseSourceModule = (logCDF && cdfModuleGuid != null)
                                                ? new LogSourceModule(cdfModuleName, cdfModuleGuid)
                                                : new LogSourceModule(baseModuleName);

                    } catch {
                        // Don't let logging be a source of exceptions.
                    }
                }

                // Runs even after a swallowed exception, so sinks added before the failure are
                // still used. If the failure came before the base module was made, that module
                // stays null.
                _traceSinks = traceSinks.ToArray();
            }
        }

        /// <summary>
        /// Debug messages are not output.
        /// </summary>
        public void DebugMsg(string traceMessage, params object[] args) {

        }

        /// <summary>
        /// Outputs an entry/exit trace message to the debugger and to the log file.
        /// </summary>        
        public void TraceEntryExit(string traceMessage, params object[] args) {
            // Entry/exit messages use category USER7 at level 5, the default maximum for simple
            // sinks. Setting a sink's level below 5 therefore hides them.
            Trace(null, Obrotro.Diagnostics.Trace.Category.USER7, 5, traceMessage, args);
        }

        /// <summary>
        /// Outputs a trace message to the debugger and to the log file.
        /// </summary>
        public void TraceMsg(Obrotro.Diagnostics.Trace.SeverityLevel logLevel, string traceMessage, params object[] args) {
            Trace(null, Obrotro.Diagnostics.Trace.Category.USER1, (int)logLevel, traceMessage, args);
        }

        /// <summary>
        /// Outputs a trace message to the debugger and to the log file.
        /// </summary>
        public void TraceMsg(string traceMessage, params object[] args) {
            Trace(null, Obrotro.Diagnostics.Trace.Category.USER1, 1, traceMessage, args);
        }

        public void TraceErr(string traceMessage, params object[] args) {
            Trace(null, Obrotro.Diagnostics.Trace.Category.USER0, 1, traceMessage, args);
        }

        public void TracePerformance(string traceMessage, params object[] args) {
            Trace(null, Obrotro.Diagnostics.Trace.Category.PERFORMANCE, 1, traceMessage, args);
        }

        private void Trace(LogSourceModule source, Obrotro.Diagnostics.Trace.Category category, int level, string message, params object[] args) {

            // Every public method passes null here, so messages take the base module built in
            // Init.
            if (source == null) {
                source = _baseSourceModule;
            }

            // Formatting waits until the first sink accepts the message. A message that no sink
            // wants is never formatted, and later sinks reuse the same text.
            string formattedMessage = null;

            foreach (LogSink trace in _traceSinks) {

                if (!trace.Enabled(source, category, level)) {
                    continue;
                }

                // trace can log this message
                if (formattedMessage == null) {

                    try {

                        StringBuilder builder = new StringBuilder();
                        if (_includeLocationInfo) {
                            FormatLocationInfo(builder);
                        }
                        // Invariant culture keeps numbers and dates in one form on every machine.
                        // A placeholder index beyond the args count throws a FormatException,
                        // which is handled below.
                        builder.AppendFormat(CultureInfo.InvariantCulture, message, args);

                        formattedMessage = builder.ToString();

                    } catch (Exception ex) {

                        // The fallback text keeps the raw format string and the exception, so the
                        // bad call can still be traced from the log.
                        formattedMessage = "Message format \"" + message + "\" failed:\n" + ex;
                    }
                }

                // A failure in one sink is swallowed, so the remaining sinks still get the
                // message.
                try {

                    trace.Trace(source, category, level, formattedMessage);

                } catch (Exception) { /* Assume that tracing output failed and don't do anything about it */ }
            }
        }

        private static void FormatLocationInfo(StringBuilder sb) {

            try {
                
                // skipping 3 frames of the stack trace - 1: this method, 2: Trace(), 3: e.g. TraceMsg()
                StackFrame frame = new StackTrace(3, true).GetFrame(0);
                // StackFrame gives no file name when debug symbols are unavailable, and then no
                // location prefix is written.
                if (!string.IsNullOrEmpty(frame.GetFileName())) {
                    // Pads the file name to 30 characters and the "L"-prefixed line number to 5 so
                    // that message text lines up, e.g. "Program.cs" plus 20 spaces, then "L42   ".
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0, -30} ", Path.GetFileName(frame.GetFileName()));
                    if (frame.GetFileLineNumber() > 0) {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "L{0, -5} ", frame.GetFileLineNumber());
                    }
                }
                
            } catch (Exception) { /* If StackTrace fails just skip the location information */ }
        }

        /// <summary>
        /// Provides metadata about a source of log messages.
        /// </summary>
        private class LogSourceModule {

            public LogSourceModule(string moduleName) {

                if (string.IsNullOrEmpty(moduleName)) {
                    throw new ArgumentNullException("moduleName");
                }

                ModuleName = moduleName;
            }

            /// <summary>
            /// Builds the CDF recorder directly from a name and a GUID string. A string that Guid
            /// cannot parse throws here.
            /// </summary>
            public LogSourceModule(string moduleName, string moduleGuid)
                : this(moduleName) {

                CdfModuleName = moduleName;
                CdfModuleGuid = moduleGuid;

                CdfRecorder = new TraceRecorder();
                CdfRecorder.Initialize(moduleName, new Guid(moduleGuid));
            }

            /// <summary>
            /// A null type leaves the CDF name, GUID and recorder null. Otherwise the type must
            /// derive from TraceModule and carry a TracingModuleAttribute, whose name and GUID
            /// initialize the recorder.
            /// </summary>
            public LogSourceModule(string moduleName, Type cdfTraceModule)
                : this(moduleName) {

                if (cdfTraceModule == null) {
                    return;
                }

                if (!typeof (TraceModule).IsAssignableFrom(cdfTraceModule)) {
                    throw new ArgumentException(
                        "CdfTraceModule need to be a subclass of Obrotro.Diagnostics.TraceModule");
                }

                var descriptor =
                    (TracingModuleAttribute)cdfTraceModule.GetCustomAttributes(typeof(TracingModuleAttribute), false)[0];
                CdfModuleName = descriptor.ModuleName;
                CdfModuleGuid = descriptor.ModuleGuid;

                CdfRecorder = new TraceRecorder();
                CdfRecorder.Initialize(CdfModuleName, new Guid(CdfModuleGuid));
            }

            public string ModuleName { get; private set; }

            public string CdfModuleName { get; private set; }

            public string CdfModuleGuid { get; private set; }

            internal TraceRecorder CdfRecorder { get; private set; }
        }

        private abstract class LogSink {

            protected LogSink() { }

            public abstract bool Enabled(LogSourceModule source, Obrotro.Diagnostics.Trace.Category category, int level);

            public abstract void Trace(LogSourceModule source, Obrotro.Diagnostics.Trace.Category category, int level, string message);
        }

        private class CdfLogSink : LogSink {

            /// <summary>
            /// The recorder's own category and level settings decide acceptance, not any configured
            /// level. A module without a recorder accepts nothing.
            /// </summary>
            public override bool Enabled(LogSourceModule source, Obrotro.Diagnostics.Trace.Category category, int level) {
                TraceRecorder traceRecorder = source.CdfRecorder;
                return (traceRecorder != null) && traceRecorder.IsEnabled((int)category, level);
            }

            public override void Trace(LogSourceModule source, Obrotro.Diagnostics.Trace.Category category, int level, string message) {

                TraceRecorder traceRecorder = source.CdfRecorder;

                if (traceRecorder != null) {
                    traceRecorder.RecordTrace((int)category, level, message);
                }
            }
        }

        private abstract class SimpleLogSink : LogSink {

            private readonly int _maxLevel;

            /// <summary>
            /// The maximum is inclusive and category is ignored. With 5, levels 1 through 5 pass
            /// and 6 is rejected.
            /// </summary>
            protected SimpleLogSink(int maxLevel) {
                _maxLevel = maxLevel;
            }

            public override bool Enabled(LogSourceModule source, Obrotro.Diagnostics.Trace.Category category, int level) {
                return level <= _maxLevel;
            }
        }

        private class ConsoleLogSink : SimpleLogSink {

            public ConsoleLogSink(int maxLevel)
                : base(maxLevel) {
            }

            public override void Trace(LogSourceModule source, Obrotro.Diagnostics.Trace.Category category, int level, string message) {

                // Locking on the sink keeps its lines from interleaving across threads. Each line
                // is prefixed with the module name and a colon.
                lock (this) {
                    System.Console.WriteLine(source.ModuleName + ":" + message);
                }
            }
        }

        private class DebugLogSink : SimpleLogSink {

            public DebugLogSink(int maxLevel)
                : base(maxLevel) {
            }

            public override void Trace(LogSourceModule source, Obrotro.Diagnostics.Trace.Category category, int level, string message) {

                lock (this) {
                }
            }
        }

        private class FileLogSink : SimpleLogSink {

            /// <summary>
            /// Shared by all file sinks and keyed by full path, so loggers naming the same file
            /// share one writer. It is also the lock for both opening and writing.
            /// </summary>
            private static readonly IDictionary<string, StreamWriter> KnownLogFiles =
                new Dictionary<string, StreamWriter>();

            private static readonly int ProcessId = Process.GetCurrentProcess().Id;

            private readonly StreamWriter _theFile;

            public FileLogSink(int maxLevel, string fileName, bool overwriteLogFile)
                : base(maxLevel) {

                try {

                    lock (KnownLogFiles) {

                        // Normalizing to a full path maps relative and absolute spellings of one
                        // file to the same entry.
                        string fullFilePath = Path.GetFullPath(fileName);

                        // An already open file is reused as it is, and overwriteLogFile has no
                        // effect for this instance.
                        if (KnownLogFiles.TryGetValue(fullFilePath, out _theFile)) {
                            return;
                        }

                        // When the file exists and overwriting is off, output is appended after a
                        // banner line that marks where this run begins. Otherwise the directory is
                        // created if needed and the file is created or truncated.
                        if (!overwriteLogFile && File.Exists(fullFilePath)) {

                            _theFile = File.AppendText(fullFilePath);
                            KnownLogFiles.Add(fullFilePath, _theFile);
                            _theFile.WriteLine(
                                "************************************* Start of new log " +
                                "***********************************");

                        } else {

                            string fileDirectory = Path.GetDirectoryName(fullFilePath);

                            if ((null != fileDirectory) && !Directory.Exists(fileDirectory)) {
                                Directory.CreateDirectory(fileDirectory);
                            }

                            _theFile = File.CreateText(fullFilePath);
                            KnownLogFiles.Add(fullFilePath, _theFile);
                        }
                    }

                } catch (Exception) {
                    //
                    // Don't want trace messages or warnings in the log itself.
                    //
                }
            }

            public override void Trace(LogSourceModule source, Obrotro.Diagnostics.Trace.Category category, int level, string message) {

                lock (KnownLogFiles) {

                    // A null writer means the constructor could not open the file, and messages
                    // are then dropped.
                    if (_theFile != null) {

                        // Each line holds the local time with milliseconds, then the process id,
                        // then the managed and native thread ids padded to four digits (thread 7
                        // prints as 0007), then the module name and the message.
                        _theFile.WriteLine("{0} {1} {2,4:0000} {3,4:0000}: {4}:{5}",
                                           DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture),
                                           ProcessId,
                                           Thread.CurrentThread.ManagedThreadId,
                                           Win32API.NativeMethods.GetCurrentWin32ThreadId(),
                                           source.ModuleName,
                                           message);

                        // Flushing after every line makes each entry reach the file at once, at
                        // the cost of one write per message.
                        _theFile.Flush();
                    }
                }
            }
        }
    }
}
