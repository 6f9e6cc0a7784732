/*
 * Appends timestamped lines to a fixed log file and creates its folder on first use; each call
 * opens, writes and closes the file, and any IO error reaches the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    public static class LogFile
    {
        /// <summary>
        /// Resolved once when the type loads, then written into every line.
        /// </summary>
        private static string ModuleName = Assembly.GetExecutingAssembly().GetModules()[0].Name;

        public static void Log(string method, string text)
        {
            try
            {
                if (!Directory.Exists("C:\\VirtAppStudioLogs"))
                {
                    Directory.CreateDirectory("C:\\VirtAppStudioLogs");
                }
                File.AppendAllText("C:\\VirtAppStudioLogs\\log.txt", string.Format(CultureInfo.InvariantCulture, "{0}  {1}:  {2}: {3}{4}", DateTime.Now, ModuleName, method, text, Environment.NewLine));
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
