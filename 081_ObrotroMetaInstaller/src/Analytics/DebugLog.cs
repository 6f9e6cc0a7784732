/*
 * Appends timestamped debug lines to SessionController.log under the telemetry root through one
 * shared StreamWriter. TraceMsg opens the writer lazily through Init on first use. Both methods
 * guard the writer with the same lock.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// Non-instantiable  class 
    /// </summary>
    public static class DebugLog
    {
        private static readonly object lockObject = new object();
        private static string _logFile = Path.Combine(DefaultContext.TelemetryRoot, "SessionController.log");
        private static StreamWriter _logWriter = null;

        /// <summary>
        /// Reopens an existing log in append mode and writes a separator line, or creates the
        /// folder and a new file. On failure it leaves the writer null and returns false, so the
        /// next TraceMsg call tries again.
        /// </summary>
        public static bool Init()
        {
            lock (lockObject)
            {
                try
                {
                    if (File.Exists(_logFile))
                    {
                        _logWriter = File.AppendText(_logFile);
                        _logWriter.WriteLine("**************");
                    }
                    else
                    {
                        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(_logFile));
                        _logWriter = File.CreateText(_logFile);
                    }
                }
                catch (Exception)
                {
                    _logWriter = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Debug Method 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="args"></param>
        [Conditional("DEBUG")]
        public static void TraceMsg(string message, params object[] args)
        {
            // Because of the Conditional attribute, calls to this method are removed from builds
            // without DEBUG defined, so nothing here runs in those builds.
            if (_logWriter == null)
            {
                if (!Init())
                {
                    return;
                }
            }

            lock (lockObject)
            {
                string msg;

                try
                {
                    var builder = new StringBuilder();
                    builder.AppendFormat(CultureInfo.InvariantCulture, message, args);
                    msg = builder.ToString();
                }
                catch (Exception e)
                {
                    // A bad format string or an argument count mismatch is logged as text instead
                    // of throwing.
                    msg = "message format \"" + message + "\" failed:\r\n" + e;
                }

                try
                {
                    if (_logWriter != null)
                    {
                        _logWriter.WriteLine("{0}: {1}", DateTime.Now.ToString("HH:mm:ss.ffff", CultureInfo.InvariantCulture), msg);
                        // Flushing after every line keeps the file current if the process ends
                        // abruptly.
                        _logWriter.Flush();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
