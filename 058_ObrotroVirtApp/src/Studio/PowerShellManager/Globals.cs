using System.Reflection;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The settings of the App-V logging shared by the programs that use this library: the module
    /// name of each log line and the log file, which is written only while FileLoggingEnabled is set.
    /// </summary>
    public static class Globals
    {
        private static readonly string moduleName = Assembly.GetExecutingAssembly().GetName().Name;

        public static string ModuleName
        {
            get { return moduleName; }
        }

        public static string FileLogging
        {
            get { return "C:\\GalretiaAppVLogs\\log.txt"; }
        }

        public static bool FileLoggingEnabled { get; set; }

        public static bool LauncherLoggingEnabled { get; set; }
    }
}
