namespace Obrotro.MetaInstaller
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Text;
    using System.Globalization;
    using System.Diagnostics;
    using System.Reflection;

    /// <summary>
    /// Logging functionality.
    /// </summary>
    public static class Log
    {
        private static ILogSink fixedLogSink;

        private static LogSourceModule baseSourceModule;

        private static bool includeLocationInfo;

        private static bool _logPathCreated = false;

        private static string _path = string.Empty;

        /// <summary>
        /// Messages traced before Init are kept here in order and replayed once Init runs; nothing
        /// limits their number.
        /// </summary>
        private static List<LogMessage> _pendingLogMessages = new List<LogMessage>();

        private static List<ILogSink> sinks = new List<ILogSink>();

        private static readonly object lockObject = new object();

        /// <summary>
        /// These delegates are stored with pending messages so that Init can replay each one
        /// through its original trace level.
        /// </summary>
        private static TraceFunction TraceErrProc = new TraceFunction(TraceErr);

        private static TraceFunction TraceEntryExitProc = new TraceFunction(TraceEntryExit);

        private static TraceFunction TraceMsgProc = new TraceFunction(TraceMsg);

        private static TraceFunction TraceDebugMsgProc = new TraceFunction(TraceDebugMsg);

        /// <summary>
        /// Gets the default name of the log file.
        /// </summary>
        /// <value>The name of the default log file.</value>
        public static string DefaultLogFile
        {
            get
            {
                return "RalveVan Installation.log";
            }
        }

        /// <summary>
        /// Gets or sets the event reason.
        /// </summary>
        /// <value>The event reason.</value>
        public static string EventReason { get; set; }

        /// <summary>
        /// First checks if the overriden log path is valid, otherwise, use the system temp location for default log path.
        /// </summary>
        /// <value>The default log path.</value>
        public static string DefaultLogPath
        {
            get
            {
                // Try to create log path only once here
                if (!_logPathCreated)
                {
                    // Trying creating it in product defaulted sub-dir
                    string subDir = "Obrotro\\RalveVan Installer\\";
                    // The user-preferred path is tried first; any failure there, including an
                    // invalid path, drops through to the temp directory below.
                    if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.LogPath))
                    {
                        try
                        {
                            _path = Path.Combine(InstallationEnvironment.UserPrefs.LogPath, subDir); ; // Include our default log path folder too.
                            Directory.CreateDirectory(_path);
                            _logPathCreated = true;
                        }
                        catch (Exception e)
                        {
                            // Console output is used because Log itself may not be ready while the
                            // path is being resolved.
                            Console.WriteLine("DefaultLogPath: User specified log path couldn't be used/created. Exception:{0}", e.ToString());
                            Console.WriteLine("DefaultLogPath: Defaulting to system temp directory");
                        }                           
                    }
                    
                    if(!_logPathCreated)
                    {
                        // Use the system temp directory as default logging location
                        try
                        {
                            _path = Path.Combine(Path.GetTempPath(), subDir);
                            Directory.CreateDirectory( _path);
                            _logPathCreated = true;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("DefaultLogPath: Default system Temp directory could not be used. Exception:{0}", e.ToString());
                            Console.WriteLine("DefaultLogPath: Logging abandonned");

                        }

                    }
                }


                return _path;
            }
        }

        /// <summary>
        /// Gets the default MSI log path.
        /// </summary>
        /// <value>The default MSI log path.</value>
        public static string DefaultMsiLogPath
        {
            get
            {
                // With an empty DefaultLogPath, Path.Combine yields a path relative to the current
                // directory.
                return Path.Combine(Log.DefaultLogPath, "MSI Log Files\\");
            }
        }

        /// <summary>
        /// Gets the default log file path.
        /// </summary>
        /// <value>The default log file path.</value>
        public static string DefaultLogFilePath
        {
            get
            {
                return Path.Combine(Log.DefaultLogPath, Log.DefaultLogFile);
            }
        }

        /// <summary>
        /// Gets or sets the log sink to always send trace messages to.
        /// </summary>
        /// <value>The fixed log sink.</value>
        public static ILogSink FixedLogSink
        {
            get
            {
                return Log.fixedLogSink;
            }

            set
            {
                // The old fixed sink is removed before the new one is added, so assigning a new
                // one never leaves two. Assigning null adds null to the list, and the per-sink
                // try/catch then swallows the resulting calls.
                if (Log.fixedLogSink != null)
                {
                    Log.sinks.Remove(Log.fixedLogSink);
                }

                Log.fixedLogSink = value;
                Log.sinks.Add(Log.fixedLogSink);
            }
        }

        /// <summary>
        /// Logging Initializer.
        /// </summary>
        /// <param name="baseModuleName">Name of the base module.</param>
        public static void Init(string baseModuleName)
        {
            lock (Log.lockObject)
            {
                // Only the first Init call takes effect; later calls, even with another module
                // name, change nothing.
                if (Log.baseSourceModule == null)
                {
                    bool overwriteLogFile = false;

                    // Each setting must be exactly "1"; a missing key returns null and leaves the
                    // option off.
                    if ("1" == ConfigurationManager.AppSettings["LogToConsole"])
                    {
                        Log.sinks.Add(new Log.ConsoleLogSink());
                    }

                    if ("1" == ConfigurationManager.AppSettings["LogToDebug"])
                    {
                        Log.sinks.Add(new Log.DebugLogSink());
                    }

                    if ("1" == ConfigurationManager.AppSettings["OverwriteLogFile"])
                    {
                        overwriteLogFile = true;
                    }

                    // Only the exact, case-sensitive name "AutoRun" writes to the separate AutoRun
                    // log file in the same directory.
                    if (baseModuleName == "AutoRun")
                    {
                        // Autorun logs in autorun directory.
                        Log.sinks.Add(new Log.FileLogSink(Path.Combine(Log.DefaultLogPath, "AutoRun Log.txt"), overwriteLogFile));
                    }
                    else
                    {
                        // Standard log.
                        Log.sinks.Add(new Log.FileLogSink(overwriteLogFile));
                    }

                    string designatedLogFileName = ConfigurationManager.AppSettings["LogFileName"];

                    if (!string.IsNullOrEmpty(designatedLogFileName))
                    {
                        // A designated file name adds a second file sink alongside the default
                        // file, rather than replacing it.
                        Log.sinks.Add(new Log.FileLogSink(designatedLogFileName, overwriteLogFile));
                    }

                    Log.includeLocationInfo = ConfigurationManager.AppSettings["LogLocation"] == "1";

                    Log.baseSourceModule = new LogSourceModule(baseModuleName);
                    // Initialised must be set before the flush, because the replayed trace calls
                    // check it and would otherwise queue the messages again.
                    Log.Initialised = true;
                    FlushPendingLogMessages();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the logger has been initalised.
        /// </summary>
        public static bool Initialised { get; private set; }

        /// <summary>
        /// Debugs the MSG.
        /// </summary>
        /// <param name="theValue">The value.</param>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void DebugMsg(Object theValue)
        {
            // Conditional("DEBUG") removes calls to these methods, along with evaluation of their
            // arguments, in builds without DEBUG.
            Log.DebugMsg(Log.baseSourceModule, theValue);
        }

        /// <summary>
        /// Debugs the MSG.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="theValue">The value.</param>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void DebugMsg(LogSourceModule source, Object theValue)
        {
            Log.Trace(
                source,
                Log.TraceDebugMsgProc,
                theValue == null ? "null" : theValue.ToString());
        }

        /// <summary>
        /// Debugs the MSG.
        /// </summary>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The args.</param>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void DebugMsg(string traceMessage, params object[] args)
        {
            Log.DebugMsg(Log.baseSourceModule, traceMessage, args);
        }

        /// <summary>
        /// Debugs the MSG.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The args.</param>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void DebugMsg(LogSourceModule source, string traceMessage, params object[] args)
        {
            Log.Trace(
                source,
                Log.TraceDebugMsgProc,
                traceMessage,
                args);
        }

        /// <summary>
        /// Traces the entry exit.
        /// </summary>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The args.</param>
        public static void TraceEntryExit(string traceMessage, params object[] args)
        {
            Log.TraceEntryExit(Log.baseSourceModule, traceMessage, args);
        }

        /// <summary>
        /// Traces the entry exit.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The args.</param>
        public static void TraceEntryExit(LogSourceModule source, string traceMessage, params object[] args)
        {
            Log.Trace(
                source,
                Log.TraceEntryExitProc,
                traceMessage,
                args);
        }

        /// <summary>
        /// Traces the MSG.
        /// </summary>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The args.</param>
        public static void TraceMsg(string traceMessage, params object[] args)
        {
            Log.TraceMsg(Log.baseSourceModule, traceMessage, args);
        }

        /// <summary>
        /// Traces the MSG.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The args.</param>
        public static void TraceMsg(LogSourceModule source, string traceMessage, params object[] args)
        {
            Log.Trace(
                source,
                Log.TraceMsgProc,
                traceMessage,
                args);
        }

        /// <summary>
        /// Traces the ERR.
        /// </summary>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The args.</param>
        public static void TraceErr(string traceMessage, params object[] args)
        {
            Log.TraceErr(Log.baseSourceModule, traceMessage, args);
        }

        /// <summary>
        /// Traces the exception.
        /// </summary>
        /// <param name="e">The e.</param>
        public static void TraceException(Exception e)
        {
            // This path does not take lockObject, unlike Trace, so exceptions can reach sinks or
            // the pending list concurrently with other traces.
            if (Log.Initialised)
            {
                foreach (ILogSink theSink in Log.sinks)
                {
                    try
                    {
                        theSink.TraceException(e, Log.baseSourceModule);
                    }
                    catch (Exception)
                    {
                        // Swallow and continue.
                    }
                }
            }
            else
            {
                // Before Init, a null baseSourceModule is fine here because the exception is only
                // queued.
                _pendingLogMessages.Add(new LogMessage() { IsException = true, Exception = e });
            }
        }

        /// <summary>
        /// Traces the ERR.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The args.</param>
        public static void TraceErr(LogSourceModule source, string traceMessage, params object[] args)
        {
            Log.Trace(
                source,
                Log.TraceErrProc,
                traceMessage,
                args);
        }

        /// <summary>
        /// Flush all log messages generated before the logger was initialised.
        /// </summary>
        private static void FlushPendingLogMessages()
        {
            // Replay runs while Init still holds lockObject. Because Initialised is already true,
            // each replayed message goes straight to the sinks and is not queued again.
            foreach (LogMessage savedMessasge in _pendingLogMessages)
            {
                if (savedMessasge.IsException)
                {
                    // If this is an exception then retrace it.
                    Log.TraceException(savedMessasge.Exception);
                }
                else
                {
                    // Else invoke the logging method delegate with the saved message.
                    savedMessasge.TracingMethod.Invoke(savedMessasge.OutputMessage, Log.baseSourceModule);
                }             
            }

            _pendingLogMessages.Clear();
        }

        /// <summary>
        /// Pushes the message to all of the registered log sinks.
        /// </summary>
        /// <param name="source">The source module.</param>
        /// <param name="traceFunction">The trace function.</param>
        /// <param name="message">The message.</param>
        /// <param name="args">The message args.</param>
        private static void Trace(
            LogSourceModule source,
            TraceFunction traceFunction,
            string message,
            params object[] args)
        {
            lock (lockObject)
            {
                String msg;

                try
                {
                    StringBuilder sb = new StringBuilder();

                    // Location lookup is done before the message text so that the file and line
                    // form a prefix of the line.
                    if (Log.includeLocationInfo)
                    {
                        Log.FormatLocationInfo(sb);
                    }

                    // A format error, such as a bad placeholder, is turned into a readable message
                    // below instead of being thrown to the caller.
                    sb.AppendFormat(CultureInfo.InvariantCulture, message, args);
                    msg = sb.ToString();
                }
                catch (Exception e)
                {
                    msg = "message format \"" + message + "\" failed:\n" + e;                    
                }

                try
                {
                    // Before Init, the formatted text is queued together with its delegate. When
                    // location info is on, its setting is still false at this point, so queued
                    // messages carry no location.
                    if (Log.Initialised)
                    {
                        traceFunction.Invoke(msg, source);
                    }
                    else // Not initialised. Save message to be written out later.
                    {
                        _pendingLogMessages.Add( new LogMessage() { IsException = false, TracingMethod = traceFunction, OutputMessage = msg } );
                    }
                }
                catch (Exception)
                {
                    // Exception was thrown while in logging framework; it cannot go on.
                }
            }
        }

        /// <summary>
        /// Pushes an Error logging message to all of the registered log sinks.
        /// </summary>
        /// <param name="message">The message to push to all of the registered log sinks.</param>
        /// <param name="source">The source module of the message.</param>
        private static void TraceErr(string message, LogSourceModule source)
        {
            // A failure in one sink is swallowed so that the others still receive the message.
            foreach (ILogSink theSink in Log.sinks)
            {
                try
                {
                    theSink.TraceErr(message, source);
                }
                catch
                {
                    // Swallow and continue.
                }

            }
        }

        /// <summary>
        /// Pushes an Entry/Exit logging message to all of the registered log sinks.
        /// </summary>
        /// <param name="message">The message to push to all of the registered log sinks.</param>
        /// <param name="source">The source module of the message.</param>
        private static void TraceEntryExit(string message, LogSourceModule source)
        {
            foreach (ILogSink theSink in Log.sinks)
            {
                try
                {
                    theSink.TraceEntryExit(message, source);
                }
                catch
                {
                    // Swallow and continue.
                }
            }
        }

        /// <summary>
        /// Pushes a Generic logging message to all of the registered log sinks.
        /// </summary>
        /// <param name="message">The message to push to all of the registered log sinks.</param>
        /// <param name="source">The source module of the message.</param>
        private static void TraceMsg(string message, LogSourceModule source)
        {
            foreach (ILogSink theSink in Log.sinks)
            {
                try
                {
                    theSink.TraceMsg(message, source);
                }
                catch
                {
                    // Swallow and continue.
                }
            }
        }

        /// <summary>
        /// Pushes a Debug logging message to all of the registered log sinks.
        /// </summary>
        /// <param name="message">The message to push to all of the registered log sinks.</param>
        /// <param name="source">The source module of the message.</param>
        private static void TraceDebugMsg(string message, LogSourceModule source)
        {
            foreach (ILogSink theSink in Log.sinks)
            {
                try
                {
                    theSink.DebugMsg(message, source);
                }
                catch
                {
                    // Swallow and continue.
                }
            }
        }

        /// <summary>
        /// Formats location info, calls the appropriate log format function.
        /// </summary>
        /// <param name="sb">The StringBuilder to add the location info to.</param>
        private static void FormatLocationInfo(StringBuilder sb)
        {
            // Get the file and line number we're part of..
            try
            {
                // Skipping 3 frames passes over this method, Trace and the public wrapper, landing
                // on the caller. A wrapper that adds an extra hop, such as the one-argument
                // overload or DebugMsg(object), reports its own file instead.
                StackTrace st = new StackTrace(3, true);
                StackFrame frame = st.GetFrame(0);
                string filename = frame.GetFileName();
                
                if (!string.IsNullOrEmpty(filename))
                {
                    // The file name is left-aligned in a 30-character field and the line number in
                    // 5 characters, so log columns line up.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0, -30} ", Path.GetFileName(frame.GetFileName()));

                    if (frame.GetFileLineNumber() > 0)
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "L{0, -5} ", frame.GetFileLineNumber());
                    }
                }
            }
            catch (Exception)
            {
                // We were unable to retrieve the information for some reason (no permission...) Fail silently.
            }
        }

        /// <summary>
        /// Logging method.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="source">The source.</param>
        internal delegate void TraceFunction(string message, LogSourceModule source);

        /// <summary>
        /// Encapsulates a message to be delivered to the logging subsystem.
        /// </summary>
        private sealed class LogMessage
        {
            internal bool IsException { get; set; }

            internal TraceFunction TracingMethod { get; set; }

            internal string OutputMessage { get; set; }

            internal Exception Exception { get; set; }
        }

        /// <summary>
        /// Extends the Log interface to simplify together-log sink implementations.
        /// </summary>
        private abstract class LogSink : ILogSink
        {
            /// <summary>
            /// Logs the message.
            /// </summary>
            /// <param name="msgType">Type of the MSG.</param>
            /// <param name="message">The message.</param>
            public abstract void WriteLine(LogEntryType msgType, string message);

            /// <summary>
            /// Debugs the MSG.
            /// </summary>
            /// <param name="message">The message.</param>
            /// <param name="source">The source.</param>
            public void DebugMsg(string message, LogSourceModule source)
            {
                this.WriteLine(LogEntryType.Debug, Log.LogSink.PrependModule(message, source));
            }

            /// <summary>
            /// Traces the entry exit.
            /// </summary>
            /// <param name="message">The message.</param>
            /// <param name="source">The source.</param>
            public void TraceEntryExit(string message, LogSourceModule source)
            {
                this.WriteLine(LogEntryType.EntryExit, Log.LogSink.PrependModule(message, source));
            }

            /// <summary>
            /// Traces the MSG.
            /// </summary>
            /// <param name="message">The message.</param>
            /// <param name="source">The source.</param>
            public void TraceMsg(string message, LogSourceModule source)
            {
                this.WriteLine(LogEntryType.Informational, Log.LogSink.PrependModule(message, source));
            }

            /// <summary>
            /// Traces the ERR.
            /// </summary>
            /// <param name="message">The message.</param>
            /// <param name="source">The source.</param>
            public void TraceErr(string message, LogSourceModule source)
            {
                this.WriteLine(LogEntryType.Error, Log.LogSink.PrependModule(message, source));
            }

            /// <summary>
            /// Traces the exception.
            /// </summary>
            /// <param name="e">The e.</param>
            /// <param name="source">The source.</param>
            public void TraceException(Exception e, LogSourceModule source)
            {
                // The exception path ignores the source module and writes three separate lines:
                // type, message and stack trace.
                this.WriteLine(LogEntryType.Exception, e.GetType().ToString());
                this.WriteLine(LogEntryType.Exception, e.Message);
                this.WriteLine(LogEntryType.Exception, e.StackTrace);
            }

            /// <summary>
            /// Prepends the module.
            /// </summary>
            /// <param name="message">The message.</param>
            /// <param name="source">The source.</param>
            /// <returns>The module name prepended to the message.</returns>
            private static string PrependModule(string message, LogSourceModule source)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(source.ModuleName);
                sb.Append(':');
                sb.Append(message);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Console logging sink.
        /// </summary>
        private class ConsoleLogSink : LogSink
        {
            /// <summary>
            /// Writes the line.
            /// </summary>
            /// <param name="msgType">Type of the MSG.</param>
            /// <param name="message">The message.</param>
            public override void WriteLine(LogEntryType msgType, string message)
            {
                // The lock is taken per sink instance, so it serialises writes from this sink
                // only.
                lock (this)
                {
                    Console.WriteLine(message);
                }
            }
        }

        /// <summary>
        /// Logging sink
        /// </summary>
        private class DebugLogSink : LogSink
        {
            /// <summary>
            /// Logs the message.
            /// </summary>
            /// <param name="msgType">Type of the MSG.</param>
            /// <param name="message">The message.</param>
            public override void WriteLine(LogEntryType msgType, string message)
            {
            }
        }

        /// <summary>
        /// Flat file logging sink.
        /// </summary>
        private class FileLogSink : LogSink
        {
            /// <summary>
            /// The log file.
            /// </summary>
            private StreamWriter theFile;

            /// <summary>
            /// Initializes a new instance of the <see cref="FileLogSink"/> class.
            /// </summary>
            /// <param name="overwriteLogFile">if set to <c>true</c> [overwrite log file].</param>
            public FileLogSink(bool overwriteLogFile)
                : this(DefaultLogFilePath, overwriteLogFile)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="FileLogSink"/> class.
            /// </summary>
            /// <param name="fileName">Name of the file.</param>
            /// <param name="overwriteLogFile">if set to <c>true</c> [overwrite log file].</param>
            public FileLogSink(string fileName, bool overwriteLogFile)
            {
                try
                {
                    // An existing file is appended to after a banner line, unless OverwriteLogFile
                    // was set. A new file has its directory created first.
                    if (overwriteLogFile == false && File.Exists(fileName))
                    {
                        this.theFile = File.AppendText(fileName);
                        this.theFile.WriteLine("************************************* Start of new log ***********************************");
                    }
                    else
                    {
                        string directoryName = Path.GetDirectoryName(fileName);
                        if (!string.IsNullOrEmpty(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }

                        this.theFile = File.CreateText(fileName);
                    }
                                      
                    // These header lines run after the file is opened. If GetMediaVersion throws,
                    // the catch keeps the writer open and later writes still work.
                    this.theFile.WriteLine("Date: " + DateTime.Now.ToLongDateString());
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    this.theFile.WriteLine("Application version {0}", info.FileVersion);
                    this.theFile.WriteLine("Running from {0}", Assembly.GetExecutingAssembly().Location);
                    Version version = MetaInstallerComponent.GetMediaVersion(forArpEntry: false);
                    this.theFile.WriteLine("Product Version {0}", version.ToString());
                }
                catch (Exception)
                {
                    // Swallow this since migh be the result of backup of log file across the network.
                }
            }

            /// <summary>
            /// Writes the line.
            /// </summary>
            /// <param name="messageType">Type of the message.</param>
            /// <param name="message">The message.</param>
            public override void WriteLine(LogEntryType messageType, string message)
            {
                lock (this)
                {
                    if (this.theFile != null)
                    {
                        string type;

                        switch (messageType)
                        {
                            case LogEntryType.Error:
                                type = "$ERR$";
                                break;
                            case LogEntryType.Informational:
                                type = "     ";
                                break;
                            case LogEntryType.Exception:
                                type = "$EXC$";
                                break;
                            case LogEntryType.Debug:
                                type = "$DBG$";
                                break;
                            case LogEntryType.EntryExit:
                                type = "PROC ";
                                break;
                            default:
                                type = "?????";
                                break;
                        }

                        // Argument 2 is the five-character type tag, placed before the message,
                        // for example "14:03:07.1234 $ERR$ : Setup:text".
                        this.theFile.WriteLine("{0} {2} : {1}", DateTime.Now.ToString("HH:mm:ss.ffff", CultureInfo.InvariantCulture), message, type);
                        // Flushing after every line keeps the log complete if the process ends
                        // abruptly, at the cost of one write per message.
                        this.theFile.Flush();
                    }
                }
            }
        }


        /// <summary>
        /// Different logging levels.
        /// </summary>
        private enum LogEntryType
        {
            /// <summary>
            /// Just an informational message.
            /// </summary>
            Informational,

            /// <summary>
            /// An error message.
            /// </summary>
            Error,

            /// <summary>
            /// An exception.
            /// </summary>
            Exception,

            /// <summary>
            /// A debug message
            /// </summary>
            Debug,

            /// <summary>
            /// An entry/exit tracing statement
            /// </summary>
            EntryExit
        }
    }
}
