/*
 * Provides process-wide logging that fans each message out to a list of sinks. Init reads app
 * settings once to choose console, debug and file sinks, and whether to add the caller's file and
 * line. Calls made before Init are buffered and are written when Init finishes. Trace formats each
 * message under a lock and passes it to a dispatch function that calls every sink. Each sink is
 * called inside its own try, so a failing sink never stops the others or reaches the caller. The
 * file sink writes to a path chosen by DefaultLogPath unless a LogFileName setting overrides it.
 */
using System;
using System.Diagnostics;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// Summary description for Log.
    /// </summary>
    public static class Log
    {
        #region Private fields
            
        /// <summary>
        /// When this holds a path, DefaultLogPath first tries a folder under it. Otherwise it goes
        /// straight to the temp directory.
        /// </summary>
        private static string UrerLogPath = null; // used only to get path sent by the triggering app.

        /// <summary>
        /// Becomes true only after a directory was actually created. Until then, every read of
        /// DefaultLogPath tries again.
        /// </summary>
        private static bool _logPathCreated = false;
        private static string _path = String.Empty;

        /// <summary>
        /// Holds messages logged before Init. Entries keep the dispatch function but not the source
        /// module.
        /// </summary>
        private static List<LogMessage> _pendingLogMessages = new List<LogMessage>();

        /// <summary>
        /// Every message goes to each sink in this list, in the order the sinks were added.
        /// </summary>
        private static List<ILogSink> sinks = new List<ILogSink>();

        /// <summary>
        /// Holds either an exception (IsException true) or an already formatted message plus the
        /// sink-dispatch function that should write it.
        /// </summary>
        private sealed class LogMessage
        {
            internal bool IsException { get; set; }

            internal TraceFunction TracingMethod { get; set; }

            internal string OutputMessage { get; set; }

            internal Exception Exception { get; set; }
        }

        private static ILogSink fixedLogSink;

        private static LogSourceModule baseSourceModule;

        /// <summary>
        /// Set by Init from the LogLocation setting. When true, Trace puts the caller's file name
        /// and line in front of each message.
        /// </summary>
        private static bool includeLocationInfo;

        #endregion

        #region Property getters

        public static string DefaultLogFile
        {
            get
            {
                return "AnalyzerLib.log";
            }
        }

        /// <summary>
        /// Builds the folder once and caches it. For example, a base of "D:\logs" gives
        /// "D:\logs\Obrotro\RalveVan Installer\".
        /// </summary>
        public static string DefaultLogPath
        {
            get
            {
                if (!_logPathCreated)
                {
                    // The trailing backslash makes the result end in a separator, so later
                    // Path.Combine calls append a name beneath it.
                    string prodDirName = @"Obrotro\RalveVan Installer\"; // add obrotro root folder

                    // Prefer to log to same folder as msi comps that called us.
                    if (!String.IsNullOrEmpty(UrerLogPath))
                    {
                        try
                        {
                            _path = Path.Combine(UrerLogPath, prodDirName);
                            Directory.CreateDirectory(_path); // create only works if root exists            
                            _logPathCreated = true;
                        }
                        catch (Exception e)
                        {
                            // A failure here only falls through to the temp-directory attempt
                            // below.
                            Console.WriteLine("DefaultLogPath: User specified log path couldn't be used/created. Exception:{0}", e.ToString());
                            Console.WriteLine("DefaultLogPath: Defaulting to system temp directory");
                        }
                    }

                    // fallback on c:\windows\temp
                    if (!_logPathCreated)
                    {
                        try
                        {
                            _path = Path.Combine(Path.GetTempPath(), prodDirName);
                            Directory.CreateDirectory(_path); // create only works if root exists            
                            _logPathCreated = true;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("DefaultLogPath: Default system Temp directory could not be used. Exception:{0}", e.ToString());
                            Console.WriteLine("DefaultLogPath: Logging abandonned");
                        }
                    }
                }

                // If both attempts failed, this is the last path tried, and that folder does not
                // exist.
                return _path;
            }
        }

        /// <summary>
        /// The path is computed again on each access, and the folder is not created here.
        /// </summary>
        public static string DefaultMsiLogPath
        {
            get
            {
                return Path.Combine(
                                DefaultLogPath,
                                @"MSI Log Files\");
            }
        }

        public static string DefaultLogFilePath
        {
            get
            {
                return Path.Combine(DefaultLogPath, DefaultLogFile);
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Holds one caller-supplied sink that can be replaced. Setting a new one removes the
        /// previous one from the list before adding the new one.
        /// </summary>
        public static ILogSink FixedLogSink
        {
            get
            {
                return Log.fixedLogSink;
            }

            set
            {
                if (Log.fixedLogSink != null)
                {
                    sinks.Remove(Log.fixedLogSink);
                }

                Log.fixedLogSink = value;
                sinks.Add(Log.fixedLogSink);
            }
        }

        /// <summary>
        /// Runs once. Later calls do nothing because baseSourceModule is then non-null. It holds
        /// the same lock as Trace, so a message being logged cannot interleave with setup.
        /// </summary>
        public static void Init(string baseModuleName)
        {
            lock (lockObject)
            {
                if (baseSourceModule == null)
                {
                    bool overwriteLogFile = false;

                    // Only the exact text "1" turns a sink on. A missing setting reads as null and
                    // leaves it off.
                    if ("1" == ConfigurationManager.AppSettings["LogToConsole"])
                    {
                        sinks.Add(new ConsoleLogSink());
                    }

                    if ("1" == ConfigurationManager.AppSettings["LogToDebug"])
                    {
                        sinks.Add(new DebugLogSink());
                    }

                    // CDF settings  - not implemented
                    var logToCdf = "1" == ConfigurationManager.AppSettings["LogToCDF"];

                    // This flag makes FileLogSink truncate the log file instead of appending to it.
                    if ("1" == ConfigurationManager.AppSettings["OverwriteLogFile"])
                    {
                        overwriteLogFile = true;
                    }

                    string logFileName = ConfigurationManager.AppSettings["LogFileName"];

                    if (!String.IsNullOrEmpty(logFileName))
                    {
                        // A configured name is used as the full file path. Otherwise the sink
                        // writes to DefaultLogFilePath.
                        sinks.Add(new FileLogSink(logFileName, overwriteLogFile));
                    }
                    else
                    {
                        sinks.Add(new FileLogSink(overwriteLogFile));
                    }


                    includeLocationInfo = ConfigurationManager.AppSettings["LogLocation"] == "1";

                    // This becomes the module used by the overloads that take no source, and it is
                    // also used when buffered messages are flushed.
                    baseSourceModule = new LogSourceModule(baseModuleName);

                    // Must be set before the flush. Otherwise, flushed exceptions would go through
                    // TraceException and be added to the pending list again instead of reaching
                    // the sinks.
                    Initialised = true;

                    FlushPendingLogMessages();
                }
            }
        }

        /// <summary>
        /// Set only by Init.
        /// </summary>
        public static bool Initialised { get; private set; }

        #region Logging methods

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to these overloads are removed from callers
        /// compiled without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugMsg(object theValue)
        {
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(LogSourceModule source, object theValue)
        {
            // A null value is logged as the text "null". The object's text is used as the format
            // string with no arguments.
            Trace(source, TraceDebugMsgProc, theValue == null ? "null" : theValue.ToString());
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(string traceMessage, params object[] args)
        {
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(LogSourceModule source, string traceMessage, params object[] args)
        {
            Trace(source, TraceDebugMsgProc, traceMessage, args);
        }

        public static void TraceEntryExit(string traceMessage, params object[] args)
        {
            // Before Init, baseSourceModule is null. That is harmless there, because buffered
            // entries do not keep the source.
            TraceEntryExit(baseSourceModule, traceMessage, args);
        }

        public static void TraceEntryExit(LogSourceModule source, string traceMessage, params object[] args)
        {
            Trace(source, TraceEntryExitProc, traceMessage, args);
        }

        public static void TraceMsg(string traceMessage, params object[] args)
        {
            TraceMsg(baseSourceModule, traceMessage, args);
        }

        public static void TraceMsg(LogSourceModule source, string traceMessage, params object[] args)
        {
            Trace(source, TraceMsgProc, traceMessage, args);
        }

        public static void TraceErr(string traceMessage, params object[] args)
        {
            TraceErr(baseSourceModule, traceMessage, args);
        }

        /// <summary>
        /// Unlike the other entry points, this does not go through Trace. It takes no lock, does no
        /// formatting and adds no location.
        /// </summary>
        public static void TraceException(System.Exception e)
        {
            if (Initialised)
            {
                foreach (var sink in sinks)
                {
                    try
                    {
                        sink.TraceException(e, baseSourceModule);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else
            {
                // Buffered exceptions are written by FlushPendingLogMessages once Init has run.
                _pendingLogMessages.Add(new LogMessage{IsException = true, Exception = e});
            }
        }

        public static void TraceErr(LogSourceModule source, string traceMessage, params object[] args)
        {
            Trace(source, TraceErrProc, traceMessage, args);
        }

        #endregion


        #endregion

        #region Private methods

        /// <summary>
        /// Called only from Init, inside its lock, after Initialised is set.
        /// </summary>
        private static void FlushPendingLogMessages()
        {
            foreach (var msg in _pendingLogMessages)
            {
                if (msg.IsException)
                {
                    TraceException(msg.Exception);
                }
                else
                {
                    // Calls the dispatch function directly, so no formatting or location is added
                    // again. Every buffered message is written under baseSourceModule.
                    msg.TracingMethod(msg.OutputMessage, baseSourceModule);
                }
            }
            // Cleared after the loop. A repeat call would find nothing left to write.
            _pendingLogMessages.Clear();
        }

        /// <summary>
        /// Shared by Init and Trace, so configuring the sinks and writing to them never overlap.
        /// </summary>
        private static readonly object lockObject = new object();

        /// <summary>
        /// Builds the output text and then either writes it or buffers it. Neither formatting
        /// errors nor sink errors reach the caller.
        /// </summary>
        private static void Trace(LogSourceModule source, TraceFunction traceFunction, string message, params object[] args)
        {
            lock (lockObject)
            {
                string outputMessage;
                try
                {
                    StringBuilder sb = new StringBuilder();
                    if (includeLocationInfo)
                    {
                        FormatLocationInfo(sb);
                    }
                    // Uses the invariant culture. For example, "{0} items" with 3 gives "3 items",
                    // or "Setup.cs                       L42    3 items" when location info is on.
                    sb.AppendFormat(CultureInfo.InvariantCulture, message, args);
                    outputMessage = sb.ToString();
                }
                catch (Exception e)
                {
                    // For example, "{0}" with no arguments throws FormatException. The fallback
                    // text records the raw message and the exception, so the entry is still
                    // logged.
                    outputMessage = "message format \"" + message + "\" failed:\n" + e;
                }

                try
                {
                    if (Initialised)
                    {
                        traceFunction(outputMessage, source);
                    }
                    else
                    {
                        // Before Init, the formatted text and the chosen dispatch function are
                        // kept. Any location prefix was captured now, at the original call.
                        _pendingLogMessages.Add(new LogMessage{IsException = false, TracingMethod = traceFunction, OutputMessage = outputMessage});
                    }
                }
                catch (Exception)
                {
                    // Try not throw exceptions only because there's some problem with logging
                }
            }
        }


        /// <summary>
        /// Matches the private dispatch methods below. Trace uses it to choose the kind of entry.
        /// </summary>
        internal delegate void TraceFunction(string message, LogSourceModule source);

        /// <summary>
        /// These method groups bind to the private (string, LogSourceModule) overloads. Those are
        /// the only ones whose parameters match the delegate; the public overloads take params
        /// object[].
        /// </summary>
        private static readonly TraceFunction TraceErrProc = TraceErr;
        private static readonly TraceFunction TraceEntryExitProc = TraceEntryExit;
        private static readonly TraceFunction TraceMsgProc = TraceMsg;
        private static readonly TraceFunction TraceDebugMsgProc = TraceDebugMsg;

        /// <summary>
        /// Sends the message to each sink. An exception from one sink is swallowed so the remaining
        /// sinks still receive it.
        /// </summary>
        private static void TraceErr(string message, LogSourceModule source)
        {
            foreach (var sink in sinks)
            {
                try
                {
                    sink.TraceErr(message, source);
                }
                catch
                {
                }
            }
        }

        private static void TraceEntryExit(string message, LogSourceModule source)
        {
            foreach (var sink in sinks)
            {
                try
                {
                    sink.TraceEntryExit(message, source);
                }
                catch
                {
                }
            }
        }

        private static void TraceMsg(string message, LogSourceModule source)
        {
            foreach (var sink in sinks)
            {
                try
                {
                    sink.TraceMsg(message, source);
                }
                catch
                {
                }
            }
        }

        private static void TraceDebugMsg(string message, LogSourceModule source)
        {
            foreach (var sink in sinks)
            {
                try
                {
                    sink.DebugMsg(message, source);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Adds the caller's source file and line when symbols are available. It adds nothing when
        /// no file name is known.
        /// </summary>
        private static void FormatLocationInfo(StringBuilder sb)
        {
            try
            {
                // Skips three frames: this method, Trace, and the overload that called Trace.
                // Frame 0 is whatever called that overload.
                var trace = new StackTrace(3, true);
                var frame = trace.GetFrame(0);
                if (!String.IsNullOrEmpty(frame.GetFileName()))
                {
                    // Pads the file name to 30 characters, left-aligned. For example, "Setup.cs"
                    // followed by spaces, then "L42   " padded to 5 digits.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0, -30} ", Path.GetFileName(frame.GetFileName()));
                    if (frame.GetFileLineNumber() > 0)
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "L{0, -5} ", frame.GetFileLineNumber());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Auxiliary types

        private enum LogEntryType
        {
            Informational, // Message of general interest
            Error, // Error was caught
            Exception, // Exception - may be an error that wasn't caught or just something to make a progress note about
            Debug, // Stuff that we like to see only when debugging.. spammy
            EntryExit // Procedure entry and exit
        };

        /// <summary>
        /// Turns each ILogSink call into one entry type and a single WriteLine. Subclasses only
        /// decide where the line goes.
        /// </summary>
        private abstract class LogSink : ILogSink
        {
            public abstract void WriteLine(LogEntryType msgType, string message);

            #region ILogSink Members

            /// <summary>
            /// For example, module "Setup" and message "done" give "Setup:done".
            /// </summary>
            private static string PrependModule(string message, LogSourceModule source)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(source.ModuleName);
                sb.Append(':');
                sb.Append(message);
                return sb.ToString();
            }

            public void DebugMsg(string message, LogSourceModule source)
            {
                WriteLine(LogEntryType.Debug, PrependModule(message, source));
            }

            public void TraceEntryExit(string message, LogSourceModule source)
            {
                WriteLine(LogEntryType.EntryExit, PrependModule(message, source));
            }

            public void TraceMsg(string message, LogSourceModule source)
            {
                WriteLine(LogEntryType.Informational, PrependModule(message, source));
            }

            public void TraceErr(string message, LogSourceModule source)
            {
                WriteLine(LogEntryType.Error, PrependModule(message, source));
            }

            /// <summary>
            /// An exception is written as three separate lines: type, message and stack trace. It
            /// has no module prefix.
            /// </summary>
            public void TraceException(System.Exception e, LogSourceModule source)
            {
                WriteLine(LogEntryType.Exception, e.GetType().ToString());
                WriteLine(LogEntryType.Exception, e.Message);
                WriteLine(LogEntryType.Exception, e.StackTrace);
            }

            #endregion
        }

        #region Sink classes

        private class ConsoleLogSink : LogSink
        {
            #region ILogSink Members

            /// <summary>
            /// Ignores the entry type and writes only the text. The lock keeps concurrent writes
            /// through this sink from interleaving.
            /// </summary>
            public override void WriteLine(LogEntryType msgType, string message)
            {
                lock (this)
                {
                    Console.WriteLine(message);
                }
            }

            #endregion
        }

        private class DebugLogSink : LogSink
        {
            #region ILogSink Members

            public override void WriteLine(LogEntryType msgType, string message)
            {
            }

            #endregion
        }

        private class FileLogSink : LogSink
        {
            private StreamWriter theFile; // debug file

            /// <summary>
            /// Uses DefaultLogFilePath, for example "...\Obrotro\RalveVan
            /// Installer\AnalyzerLib.log" under the temp directory.
            /// </summary>
            public FileLogSink(bool overwriteLogFile) : this(DefaultLogFilePath, overwriteLogFile)
            {
            }

            public FileLogSink(string fileName, bool overwriteLogFile)
            {
                try
                {
                    // Appends to an existing file and marks the start of this run with a separator
                    // line.
                    if (!overwriteLogFile && File.Exists(fileName))
                    {
                        theFile = File.AppendText(fileName);
                        theFile.WriteLine("************************************* Start of new log ***********************************");
                    }
                    else
                    {
                        // Creates the folder first. CreateText then starts an empty file,
                        // replacing any existing one.
                        Directory.CreateDirectory(Path.GetDirectoryName(fileName)); // create only works if root exists
                        theFile = File.CreateText(fileName);
                    }

                    // Header lines: date, this assembly's file version and location, and the entry
                    // assembly's version.
                    theFile.WriteLine("Date: " + DateTime.Now.ToLongDateString());

                    var asm = Assembly.GetExecutingAssembly();
                    var fileVersionInfo = FileVersionInfo.GetVersionInfo(asm.Location);

                    theFile.WriteLine("Application version {0}", fileVersionInfo.FileVersion);
                    theFile.WriteLine("Running from {0}", asm.Location);

                    Version version = Assembly.GetEntryAssembly().GetName().Version;

                    theFile.WriteLine("Product Version {0}", version.ToString());
                }
                catch (Exception)
                {
                }
            }

            public override void WriteLine(LogEntryType messageType, string message)
            {
                lock (this)
                {
                    if (theFile != null)
                    {
                        string prefix;
                        // Every prefix is five characters wide, so the message column lines up.
                        switch (messageType)
                        {
                            case LogEntryType.Error:
                                prefix = "$ERR$";
                                break;
                            case LogEntryType.Informational:
                                prefix = "     ";
                                break;
                            case LogEntryType.Exception:
                                prefix = "$EXC$";
                                break;
                            case LogEntryType.Debug:
                                prefix = "$DBG$";
                                break;
                            case LogEntryType.EntryExit:
                                prefix = "PROC ";
                                break;
                            default:
                                prefix = "?????";
                                break;
                        }
                        // Produces lines such as "14:03:22.0417 $ERR$ : Setup:disk full", with the
                        // time to a ten-thousandth of a second.
                        theFile.WriteLine("{0} {2} : {1}", DateTime.Now.ToString("HH:mm:ss.ffff", CultureInfo.InvariantCulture), message, prefix);
                        // Flushing after each line keeps the file complete up to the last entry if
                        // the process ends abruptly.
                        theFile.Flush();
                    }
                }
            }
        }

        #endregion

        #endregion
    }
}
