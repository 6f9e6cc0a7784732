/*
 * Appends each message as one time-stamped line to a fixed file in the temp folder, discarding any
 * exception so a logging failure never reaches the caller.
 */
using System;
using System.IO;

namespace Obrotro.AppDiskPlugin
{
    public static class PluginLogFile
    {
        // Logging method
        public static void Log(string text)
        {
            try
            {
                // The stamp holds only the current local time in the culture's short format, with
                // no date.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "AppDiskVdaPluginlog.txt"), DateTime.Now.ToShortTimeString() + "  " + text + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
