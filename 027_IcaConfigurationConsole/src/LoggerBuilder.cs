/*
 * Chooses and opens the log file before the main parse runs. Only the log-name switch is consumed,
 * and the remaining arguments go back through ref. The chosen path is recorded in the shared
 * LoggerFiles instance, and a FileLogger is returned for it.
 */
#define CODE_ANALYSIS
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Obrotro;
using Obrotro.Ica.Tools.IcaConfiguration.Logging;

namespace IcaConfigurationConsole
{
  internal sealed class LoggerBuilder
  {
    /// <summary>
    /// The SuppressMessage below survives compilation only because CODE_ANALYSIS is defined at the
    /// top; it covers a setter that has no caller in this class.
    /// </summary>
    [CommandLineParameter(Name=("LogFilename"),ShortName=("Log"))]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    private string LogFilename { get; set; }

    public ILogger Create(ref string[] args)
    {
      var parserResults = CommandLineParser.Parse(this, args);
      // Unmatched parameters are every argument except the log switch, so a later parse of args
      // never sees /Log.
      args = parserResults.UnmatchedParameters.ToArray();

      var logFilename = LogFilename;
      if (string.IsNullOrEmpty(logFilename))
      {
        var logFilenameBase = System.IO.Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
        // hh is the 12-hour clock, so names from morning and evening runs share the same hour
        // digits.
        logFilenameBase += (DateTime.Now.ToString("_yyyy-MM-dd_hh-mm-ss", System.Globalization.CultureInfo.CurrentCulture));

        // Set path to "C:\Windows\Temp\"
        logFilename = System.IO.Path.Combine
          (Environment.GetEnvironmentVariable("windir", System.EnvironmentVariableTarget.Machine) + @"\Temp", logFilenameBase + ".log");

        LoggerFiles.Instance.LogFileSpecified = false;
        LoggerFiles.Instance.LogFilename = logFilename;
        // The same base name is also recorded under the current user's temp folder.
        LoggerFiles.Instance.SymLinkLogFilename = System.IO.Path.Combine(System.IO.Path.GetTempPath(), logFilenameBase + ".log");
      }
      else
      {
        // A given name has environment variables expanded, then is made absolute against the
        // current directory.
        logFilename = System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(logFilename));
        LoggerFiles.Instance.LogFileSpecified = true;
        LoggerFiles.Instance.LogFilename = logFilename;
      }

      return new FileLogger(logFilename);
    }
  }
}
