namespace Obrotro.Ica.Tools.IcaConfiguration.Logging
{
    /// <summary>Where this run logs, as LoggerBuilder chose it.</summary>
    public sealed class LoggerFiles
    {
        public static LoggerFiles Instance { get; } = new LoggerFiles();

        public bool LogFileSpecified { get; set; }

        public string LogFilename { get; set; }

        public string SymLinkLogFilename { get; set; }
    }
}
