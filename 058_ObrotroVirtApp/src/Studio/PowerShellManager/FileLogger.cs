/*
 * Appends timestamped, module-tagged lines to a log file and swallows every exception so a logging
 * failure does not reach the caller. By default each TraceMsg call takes its path from
 * Globals.FileLogging and writes only while Globals.FileLoggingEnabled is set. Once
 * ChangeLoggingDirectory has switched to the per-user location, that path is kept and the
 * launcher's logging setting decides whether anything is written.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    public static class FileLogger
    {
        private static string logDirectoryName = "C:\\GalretiaAppVLogs";
        private static string logFileName = logDirectoryName + "\\log.txt";
        private static bool directoryCreationAttempted = false;
        private static bool isLoggingForLauncher = false;
        /// <summary>
        /// The session id becomes the last folder of the per-user log path, so each Windows session
        /// writes to its own folder.
        /// </summary>
        private static string sessionIdName = Process.GetCurrentProcess().SessionId.ToString(CultureInfo.CurrentCulture);

        internal static void CreateLogDir()
        {
            try
            {
                directoryCreationAttempted = true;
                if (!Directory.Exists(logDirectoryName))
                {
                    Directory.CreateDirectory(logDirectoryName);
                }
            }
            catch (Exception)
            {
            }
        }

        //  For use by Launcher
        public static void ChangeLoggingDirectory(string newDirectory)
        {
            try 
            {
                // Only the exact value "USERTEMP" has any effect; any other argument leaves every
                // setting unchanged. The directory is created only if no creation was attempted
                // before, even one that failed.
                if (newDirectory == "USERTEMP")
                {
                    logDirectoryName = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%") + "\\Obrotro\\GalretiaAppVLogs\\" + sessionIdName;
                    logFileName = logDirectoryName + "\\log.txt";
                    if (!directoryCreationAttempted)
                    {
                        CreateLogDir();
                    }
                    isLoggingForLauncher = true;
                    Globals.FileLoggingEnabled = Globals.LauncherLoggingEnabled;
                }
            }
            catch (Exception)
            {
            }
        }

        public static void TraceMsg(string text, string module)
        {
            try
            {
                // Skipped in launcher mode, because this assignment would overwrite the per-user
                // path set by ChangeLoggingDirectory.
                if(!isLoggingForLauncher)
                    logFileName = Globals.FileLogging;

                if (Globals.FileLoggingEnabled)
                {
                      File.AppendAllText(logFileName
                          , string.Format(CultureInfo.InvariantCulture
                          , "{0} {1}:  {2}{3}"
                          , DateTime.Now, module, text, Environment.NewLine));
                }
            }
            catch (Exception)
            {

            }
         }
    }
}
