/*
 * Routes formatted log messages to a configurable set of sinks: the console, the CDF trace
 * recorder, a log file, and an optional fixed sink for unit tests. Init reads the application
 * settings once and builds the sink array. Every public trace call funnels into the private Trace
 * method, which formats the message at most once and passes it to each enabled sink in turn. Code
 * that changes the sinks does so under LockObject: it copies the current array, edits the copy and
 * publishes a new one, while Trace reads whichever array is current without locking.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Obrotro.Diagnostics;
using Trace = Obrotro.Diagnostics.Trace;

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    public static class Log
    {
        /// <summary>
        /// A sink first answers Enabled for a source, category and level; Trace only calls its
        /// Trace method after that returns true.
        /// </summary>
        private abstract class LogSink
        {
            public abstract bool Enabled(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level);
            public abstract void Trace(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level, string message);
        }

        /// <summary>
        /// Adapts log calls to an ILogSink. Its Enabled is always true, so once this sink is
        /// installed every message is formatted.
        /// </summary>
        private class UnitTestLogSink : LogSink
        {
            internal ILogSink Sink { get; set; }

            public override bool Enabled(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level)
            {
                return true;
            }

            public override void Trace(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level, string message)
            {
                // Information messages at Info level and Entry messages at Verbose level use the
                // overloads that take no level; other levels and other categories pass the level
                // along. Errors never pass a level.
                switch (category)
                {
                    case Obrotro.Diagnostics.Trace.Category.Information:
                        if (level == Obrotro.Diagnostics.Trace.SeverityLevel.Info)
                        {
                            Sink.TraceMsg(message, source);
                        }
                        else
                        {
                            Sink.TraceMsg(level, message, source);
                        }
                        break;
                    case Obrotro.Diagnostics.Trace.Category.Error:
                        Sink.TraceErr(message, source);
                        break;
                    case Obrotro.Diagnostics.Trace.Category.Entry:
                        if (level == Obrotro.Diagnostics.Trace.SeverityLevel.Verbose)
                        {
                            Sink.TraceEntryExit(message, source);
                        }
                        else
                        {
                            Sink.TraceEntryExit(level, message, source);
                        }
                        break;
                    default:
                        Sink.TraceMsg(level, message, source);
                        break;
                }
            }
        }

        /// <summary>
        /// Enabled only when the source carries a CDF recorder, and Init attaches one to the base
        /// module only when CDF logging is on.
        /// </summary>
        private class CdfLogSink : LogSink
        {
            public override bool Enabled(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level)
            {
                return null != source.CdfRecorder;
            }

            public override void Trace(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level, string message)
            {
                Trace recorder = source.CdfRecorder;
                if (null != recorder)
                {
                    recorder.LogTrace(category, level, message);
                }
            }
        }

        /// <summary>
        /// Writes "module:message" lines; the lock keeps lines from concurrent callers apart.
        /// </summary>
        private class ConsoleLogSink : SimpleLogSink
        {
            public ConsoleLogSink(Trace.SeverityLevel maxLevel, IEnumerable<string> modulesToLog) : base(maxLevel, modulesToLog)
            {
            } 

            public override void Trace(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level, string message)
            {
                lock (this)
                {
                    if (IsEnabled(source, category, level))
                    {
                        Console.WriteLine(source.ModuleName + ":" + message);
                    }
                }
            }
        }

        private class DebugLogSink : SimpleLogSink
        {
            public DebugLogSink(Trace.SeverityLevel maxLevel, IEnumerable<string> modulesToLog) : base(maxLevel, modulesToLog)
            {
            }

            public override void Trace(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level, string message)
            {
                lock (this)
                {
                    IsEnabled(source, category, level);
                }
            }
        }

        /// <summary>
        /// Appends timestamped lines to one file and flushes after each line, so the file is
        /// current even if the process ends abruptly.
        /// </summary>
        private sealed class FileLogSink : SimpleLogSink, IDisposable
        {
            private readonly StreamWriter m_TheFile;
            private bool m_Disposed;
            /// <summary>
            /// Captured once per process so each line can include the process id without looking it
            /// up again.
            /// </summary>
            private static readonly Process Process = Process.GetCurrentProcess();

            public FileLogSink(Trace.SeverityLevel maxLevel, string fileName, bool overwriteLogFile, IEnumerable<string> modulesToLog) : base(maxLevel, modulesToLog)
            {
                // Any failure to open the file is swallowed and leaves m_TheFile null, which turns
                // Trace into a no-op for this sink.
                try
                {
                    if (!overwriteLogFile && File.Exists(fileName))
                    {
                        m_TheFile = File.AppendText(fileName);
                        m_TheFile.WriteLine("************************************* Start of new log ***********************************");
                    }
                    else
                    {
                        m_TheFile = File.CreateText(fileName);
                    }
                }
                catch (Exception) {}
            }

            public override void Trace(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level, string message)
            {
                lock (this)
                {
                    if (m_TheFile != null)
                    {
                        // Produces lines such as "25/12/23 14:03:07.123 4120 5336: Module:text",
                        // that is date, time with milliseconds, process id, Win32 thread id,
                        // module name and message.
                        m_TheFile.WriteLine("{0} {1} {2}: {3}:{4}", DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture), Process.Id, NativeMethods.GetCurrentWin32ThreadId(), source.ModuleName, message);
                        m_TheFile.Flush();
                    }
                }
            }

            void IDisposable.Dispose()
            {
                Dispose(true);
            }

            private void Dispose(bool disposing)
            {
                // The flag makes a second Dispose call do nothing.
                if (! m_Disposed)
                {
                    if (disposing && m_TheFile != null)
                    {
                        // Free other state (managed objects).
                        m_TheFile.Dispose();
                    }
                }
                m_Disposed = true;
            }
        }

        /// <summary>
        /// Wrapper around the test ILogSink; it stays null until FixedLogSink is first set.
        /// </summary>
        private static Log.UnitTestLogSink m_FixedLogSink;
        /// <summary>
        /// Replaced as a whole rather than edited in place, so a Trace loop already running keeps
        /// iterating a consistent snapshot.
        /// </summary>
        private static LogSink[] m_TraceSinks = new LogSink[0];
        /// <summary>
        /// Kept separately so StartFileLogging and StopFileLogging can find and dispose the file
        /// sink they replace.
        /// </summary>
        private static Log.FileLogSink m_FileLogSink;
        private static readonly object LockObject = new object();
        /// <summary>
        /// Source used by the overloads that take no LogSourceModule; it stays null until Init
        /// succeeds.
        /// </summary>
        private static LogSourceModule m_BaseSourceModule;
        private static bool m_IncludeLocationInfo;
        private static class NativeMethods
        {
            [DllImport("Kernel32", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
            public static extern int GetCurrentWin32ThreadId();
        }

        public static ILogSink FixedLogSink
        {
            // Throws if the setter has never been called, because m_FixedLogSink is still null.
            get { return m_FixedLogSink.Sink; }
            set
            {
                lock (LockObject)
                {
                    // On the first set m_FixedLogSink is null, so Remove finds nothing and only
                    // the new wrapper is added.
                    var sinks = m_TraceSinks.ToList();
                    sinks.Remove(m_FixedLogSink);
                    m_FixedLogSink = new UnitTestLogSink{Sink = value};
                    sinks.Add(m_FixedLogSink);
                    m_TraceSinks = sinks.ToArray();
                }
            }
        }

        private static Trace.SeverityLevel GetLogLevelFromConfig(string configPrefix)
        {
            // Reads the setting named prefix plus "Level", for example "LogToConsoleLevel"; when
            // it is missing or is not an integer the level stays Verbose.
            Trace.SeverityLevel result = Obrotro.Diagnostics.Trace.SeverityLevel.Verbose;
            int configuredLevel;
            if (Int32.TryParse(ConfigurationManager.AppSettings[configPrefix + "Level"], NumberStyles.Integer, CultureInfo.CurrentCulture, out configuredLevel))
            {
                result = ((Trace.SeverityLevel)configuredLevel);
            }
            return result;
        }

        /// <summary>
        /// The initialization of the Trace class.  This should be executed before any other reference to the
        /// diagnostics functions in the service is performed.
        /// </summary>
        public static void Init(Type cdfTraceModule, string baseModuleName)
        {
            // The lock serializes Init with the other methods that replace m_TraceSinks.
            lock (LockObject)
            {
                var sinks = new List<LogSink>();
                // After the first successful call, later calls skip the configuration block and
                // leave sinks empty, so the assignment at the end clears every sink, including the
                // fixed sink.
                if (null == m_BaseSourceModule)
                {
                    try
                    {
                        bool overwriteLogFile = false;
                        bool logToCdfEnabled = false;
                        var modulesToLog = new List<string>();
                        string modulesToLogString = ConfigurationManager.AppSettings["ModulesToLog"];
                        if (!String.IsNullOrEmpty(modulesToLogString))
                        {
                            // A value such as "Net*, Io" gives the entries "Net*" and "Io", which
                            // SimpleLogSink turns into patterns.
                            modulesToLog.AddRange(modulesToLogString.Split(',').Select(p => p.Trim()));
                        }

                        // Each switch is on only when its setting is exactly "1".
                        if ("1" == (ConfigurationManager.AppSettings["LogToConsole"]))
                        {
                            sinks.Add(new ConsoleLogSink(GetLogLevelFromConfig("LogToConsole"), modulesToLog));
                        }

                        if ("1" == (ConfigurationManager.AppSettings["LogToDebug"]))
                        {
                            sinks.Add(new DebugLogSink(GetLogLevelFromConfig("LogToDebug"), modulesToLog));
                        }

                        if ("1" == (ConfigurationManager.AppSettings["LogToCDF"]))
                        {
                            sinks.Add(new CdfLogSink());
                            logToCdfEnabled = true;
                        }

                        if ("1" == (ConfigurationManager.AppSettings["OverwriteLogFile"]))
                        {
                            overwriteLogFile = true;
                        }

                        string logFileName = ConfigurationManager.AppSettings["LogFileName"];
                        if (!String.IsNullOrEmpty(logFileName))
                        {
                            try
                            {
                                // If expansion fails, the unexpanded name is used.
                                logFileName = Environment.ExpandEnvironmentVariables(logFileName);
                            }
                            catch (Exception) // Just eat any errors
                            {
                            }
                            
                            m_FileLogSink = new FileLogSink(GetLogLevelFromConfig("LogToFile"), logFileName, overwriteLogFile, modulesToLog);
                            sinks.Add(m_FileLogSink);
                        }

                        // CDF is the fallback: it is added when no other sink was configured,
                        // unless LogToCDF is explicitly "0".
                        if ((sinks.Count == 0) && ("0" != ConfigurationManager.AppSettings["LogToCDF"]))
                        {
                            // Default to CDF logging if nothing else is specified.
                            sinks.Add(new CdfLogSink());
                            logToCdfEnabled = true;
                        }

                        m_IncludeLocationInfo = ConfigurationManager.AppSettings["LogLocation"] == "1";

                        // Only a CDF-enabled module is built with the trace module type, which is
                        // what gives CdfLogSink a recorder to write to.
                        m_BaseSourceModule = logToCdfEnabled ?
                                                            new LogSourceModule(baseModuleName, cdfTraceModule) : new LogSourceModule(baseModuleName);
                    }
                    catch (Exception) {} // No use in crashing if we can't start logging.
                }
                m_TraceSinks = sinks.ToArray();
            }
        }

        /// <summary>
        /// Calls to these methods are dropped unless the calling code defines DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugMsg(object obj)
        {
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(LogSourceModule source, object obj)
        {
            Trace(source, Obrotro.Diagnostics.Trace.Category.Information, Obrotro.Diagnostics.Trace.SeverityLevel.Info, "{0}", obj ?? "null");
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(string traceMessage, params object[] args)
        {
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(LogSourceModule source, string traceMessage, params object[] args)
        {
            Trace(source, Obrotro.Diagnostics.Trace.Category.Information, Obrotro.Diagnostics.Trace.SeverityLevel.Info, traceMessage, args);
        }

        public static void TraceEntryExit(string traceMessage, params object[] args)
        {
            // Uses the base module set by Init; the overloads without a source all do the same.
            TraceEntryExit(m_BaseSourceModule, traceMessage, args);
        }

        public static void TraceEntryExit(int level, string traceMessage, params object[] args)
        {
            TraceEntryExit(m_BaseSourceModule, level, traceMessage, args);
        }

        public static void TraceEntryExit(LogSourceModule source, int logLevel, string traceMessage, params object[] args)
        {
            Trace(source, Obrotro.Diagnostics.Trace.Category.Entry, logLevel, traceMessage, args);
        }

        public static void TraceEntryExit(LogSourceModule source, string traceMessage, params object[] args)
        {
            Trace(source, Obrotro.Diagnostics.Trace.Category.Entry, Obrotro.Diagnostics.Trace.SeverityLevel.Verbose, traceMessage, args);
        }

        public static void TraceMsg(int logLevel, string traceMessage, params object[] args)
        {
            TraceMsg(m_BaseSourceModule, logLevel, traceMessage, args);
        }

        public static void TraceMsg(LogSourceModule source, int logLevel, string traceMessage, params object[] args)
        {
            Trace(source, Obrotro.Diagnostics.Trace.Category.Information, logLevel, traceMessage, args);
        }

        public static void TraceMsg(string traceMessage, params object[] args)
        {
            TraceMsg(m_BaseSourceModule, traceMessage, args);
        }

        public static void TraceMsg(LogSourceModule source, string traceMessage, params object[] args)
        {
            Trace(source, Obrotro.Diagnostics.Trace.Category.Information, Obrotro.Diagnostics.Trace.SeverityLevel.Info, traceMessage, args);
        }

        public static void TraceErr(string traceMessage, params object[] args)
        {
            TraceErr(m_BaseSourceModule, traceMessage, args);
        }

        public static void TraceErr(LogSourceModule source, string traceMessage, params object[] args)
        {
            // Errors are always logged at Info level, so a sink's level limit rarely filters them
            // out.
            Trace(source, Obrotro.Diagnostics.Trace.Category.Error, Obrotro.Diagnostics.Trace.SeverityLevel.Info, traceMessage, args);
        }

        public static bool IsEnabled(LogSourceModule source, Trace.Category category, int level)
        {
            return IsEnabled(source, category, (Trace.SeverityLevel)level);
        }

        public static bool IsEnabled(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level)
        {
            // Lets callers skip building costly arguments when no sink would accept the message.
            return m_TraceSinks.Any(sink => sink.Enabled(source, category, level));
        }

        public static bool IsEnabled(Trace.Category category, int level)
        {
            return IsEnabled(category, (Trace.SeverityLevel)level);
        }

        public static bool IsEnabled(Trace.Category category, Trace.SeverityLevel level)
        {
            return m_TraceSinks.Any(sink => sink.Enabled(m_BaseSourceModule, category, level));
        }

        private static void Trace(LogSourceModule source, Trace.Category category, int level, string message, params object[] args)
        {
            Trace(source, category, (Trace.SeverityLevel)level, message, args);
        }

        private static void Trace(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level, string message, params object[] args)
        {
            // Stays null until the first enabled sink is found, so nothing is formatted when no
            // sink wants the message.
            string messageText = null;

            foreach (var sink in m_TraceSinks)
            {
                if (sink.Enabled(source, category, level))
                {
                    // Only format once and make sure we first do the check above so that we don't do
                    // any processing if we're not going to enable the sink.
                    if (messageText == null)
                    {
                        // A bad format string such as "{1}" with one argument throws
                        // FormatException; the catch turns that into a message showing the format
                        // string and the exception, and the sinks still receive text.
                        try
                        {
                            // We protected exceptions, because otherwise we're susceptible to string format bugs
                            // e.g. String.Format("{N}", "a")
                            var sb = new StringBuilder();
                            if (m_IncludeLocationInfo)
                            {
                                FormatLocationInfo(sb);
                            }
                            sb.AppendFormat(CultureInfo.InvariantCulture, message, args);
                            messageText = sb.ToString();
                        }
                        catch (Exception e)
                        {
                            messageText = "Message format \"" + message + "\" failed:\n" + e;
                        }
                    }

                    // A sink that throws must not keep the remaining sinks from getting the
                    // message.
                    try
                    {
                        sink.Trace(source, category, level, messageText);
                    }
                    catch (Exception) {} // Just get to the next one.
                }
            }
        }

        private static void FormatLocationInfo(StringBuilder sb)
        {
            try
            {
                // Skips the three innermost frames and reports frame 0 of what remains, so which
                // caller is shown depends on how many overloads the call passed through.
                var st = new StackTrace(3, true);
                StackFrame sf = st.GetFrame(0);
                if (!String.IsNullOrEmpty(sf.GetFileName()))
                {
                    // The file name is padded to 30 characters and the line number is written as
                    // "L" padded to 5, for example "Worker.cs" followed by spaces, then "L42   ".
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0, -30} ", Path.GetFileName(sf.GetFileName()));
                    if (sf.GetFileLineNumber() > 0)
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "L{0, -5} ", sf.GetFileLineNumber());
                    }
                }
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Replaces any existing file sink, disposing it first, and leaves the other sinks as they
        /// are.
        /// </summary>
        public static void StartFileLogging(Trace.SeverityLevel maxLogLevel, string logFileSpec, bool overwriteLogFile, IList<string> modulesToLog)
        {
            lock (LockObject)
            {
                List<LogSink> sinks = m_TraceSinks.ToList();
                if (null != m_FileLogSink)
                {
                    sinks.Remove(m_FileLogSink);
                    ((IDisposable)m_FileLogSink).Dispose();
                }
                m_FileLogSink = new FileLogSink(maxLogLevel, logFileSpec, overwriteLogFile, modulesToLog);
                sinks.Add(m_FileLogSink);
                m_TraceSinks = sinks.ToArray();
            }
        }

        /// <summary>
        /// Disposes the file sink and removes it from the array, and does nothing when no file sink
        /// exists.
        /// </summary>
        public static void StopFileLogging()
        {
            lock (LockObject)
            {
                if (null != m_FileLogSink)
                {
                    List<LogSink> sinks = m_TraceSinks.ToList();
                    sinks.Remove(m_FileLogSink);
                    ((IDisposable)m_FileLogSink).Dispose();
                    m_TraceSinks = sinks.ToArray();
                }
            }
        }

        private abstract class SimpleLogSink : LogSink
        {
            private readonly Trace.SeverityLevel m_MaxLevel;
            /// <summary>
            /// Static, so the patterns from every SimpleLogSink constructor are added to this one
            /// shared list.
            /// </summary>
            private readonly static IList<Regex> ModulesToLog = new List<Regex>();

            protected SimpleLogSink(Trace.SeverityLevel maxLevel, IEnumerable<string> modulesToLog)
            {
                m_MaxLevel = maxLevel;
                if (modulesToLog != null)
                {
                    foreach (string str in modulesToLog)
                    {
                        if (!String.IsNullOrEmpty(str))
                        {
                            string pattern = str;
                            // Order matters: "?" is replaced before "*", so the "?" inside ".*?"
                            // is left alone. "Net*.Io?" becomes "Net.*?\.Io.", which is unanchored
                            // and ignores case, so it matches anywhere in a module name.
                            pattern = pattern.Replace("\\", "\\\\");
                            pattern = pattern.Replace(".", @"\.");
                            pattern = pattern.Replace("?", ".");
                            pattern = pattern.Replace("*", ".*?");
                            pattern = pattern.Replace(" ", "\\s");
                            ModulesToLog.Add(new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled));
                        }
                    }
                }
            }

            private static bool IsMatch(string searchPhrase)
            {
                // An empty pattern list means every module is logged.
                if (ModulesToLog.Count == 0)
                {
                    return true;
                }
                return ModulesToLog.Select(regex => regex.Match(searchPhrase)).Any(match => match.Success);
            }


            public override bool Enabled(LogSourceModule source, Trace.Category category, Trace.SeverityLevel level)
            {
                // True when the module name passes the pattern filter and the level is no higher
                // than this sink's configured maximum.
                return ((ModulesToLog.Count == 0) || (ModulesToLog.Any(mod => IsMatch(source.ModuleName)))) && level <= m_MaxLevel;
            }
        }
    }
}
