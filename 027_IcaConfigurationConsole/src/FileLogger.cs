/*
 * Writes log lines to a single file, each prefixed with the local time to the millisecond.
 * Warnings and exceptions get a label. LogFunction hands back a FunctionLogger, which logs the
 * entry at once and the exit on Dispose. One lock serializes the appends made through this
 * instance.
 */
using System;
using System.Globalization;
using System.IO;

namespace Obrotro.Ica.Tools.IcaConfiguration.Logging
{
    /// <summary>Appends time-stamped lines to one log file, creating its folder when needed.</summary>
    public class FileLogger : ILogger
    {
        /// <summary>
        /// Guards the append so lines from concurrent calls on this instance don't interleave.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _path;

        public FileLogger(string path)
        {
            _path = path;
            // GetFullPath comes first so that a bare file name still yields a folder.
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        }

        public IDisposable LogFunction(string className, string functionName)
        {
            return new FunctionLogger<object>(this, className, functionName);
        }

        public FunctionLogger<T> LogFunction<T>(string className, string functionName)
        {
            return new FunctionLogger<T>(this, className, functionName);
        }

        public void LogException(Exception exception)
        {
            WriteLine("Error: " + exception);
        }

        public void LogWarning(string message)
        {
            WriteLine("Warning: " + message);
        }

        public void WriteLine()
        {
            WriteLine(string.Empty);
        }

        public void WriteLine(string message)
        {
            lock (_lock)
            {
                // Each call opens, appends and closes the file. The invariant culture keeps the
                // stamp's format fixed whatever the user's locale.
                File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ", CultureInfo.InvariantCulture) + message + Environment.NewLine);
            }
        }
    }
}
