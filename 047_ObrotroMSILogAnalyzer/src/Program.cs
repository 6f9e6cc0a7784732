/*
 * Runs the analyzer end to end. It parses the arguments and stops early for help or when no log
 * path was given. Otherwise it checks for a newer version, analyses the MSI log, prints the
 * outcome and any resolution, and inspects the driver log. Finally it either saves the JSON report
 * locally or uploads it.
 */
using System;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// MSILogAnalyzer.exe: finds the MSI log from the command line (see CommandLineHandler.DisplayHelp),
    /// analyses it, prints the result with its suggested fix, reads the driver log for a failing INF,
    /// and uploads the report (or saves it under .\Reports with -upload no).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            CommandLineHandler.DisplayHeader();
            var handler = new CommandLineHandler();
            handler.Process(args);
            if (handler.HelpCheck || String.IsNullOrEmpty(handler.MsiLogFilePath))
                return;

            // A failed update check is only printed, so the analysis still runs. LoadResources
            // sits inside the same try, so its failure is only printed too.
            try
            {
                MsiLogAnalyzer.LoadResources();
                var checker = new SelfUpdateChecker(MLAConstants.MLASecureUpdateUrl, MsiLogAnalyzer.ToolXmlSchema, Util.GetAssemblyVersion(typeof(Program).Assembly));
                if (checker.CheckForUpdate())
                    Console.WriteLine("Download the latest version from " + checker.UpdateUrl);
            }
            catch (Exception e)
            {
                CommonUtils.PrintException(e, "checking for update");
            }

            MsiLogAnalyzer.SessionId = handler.SessionGuid;
            // The analysis results land in static MsiLogAnalyzer members, which the following
            // lines read.
            MsiLogAnalyzer.ProcessMsiLog(handler.MsiLogFilePath, Environment.Is64BitOperatingSystem, TriggerSource.SmartCheck, Int32.Parse(handler.Mode));
            MsiErrorInfo errorInfo = MsiLogAnalyzer.MsiErrorInfoInstance;
            Util.PrintMSILogAnalysisInfo(MsiLogAnalyzer.MsiInfoInstance, errorInfo);
            // A resolution prints only for a failure, meaning an error code other than "0", and
            // only when one was found.
            if (errorInfo.ErrorCode != "0" && MsiLogAnalyzer.TroubleshootInfoInstance.Resolution != null)
                Util.PrintInfo("Resolution: ", MsiLogAnalyzer.TroubleshootInfoInstance.Resolution, ConsoleColor.Green, ConsoleColor.Black);
            new SetupApiLogAnalyzer().AnalyzeAndPrint(errorInfo, args, handler.MsiLogFilePath);

            string json = JsonSerialiser.ToJson(DataParser.Convert());
            if (!handler.UploadToCIS)
            {
                MsiLogAnalyzer.GenerateAnalysisOutput(json);
            }
            else
            {
                // An upload failure is caught and printed, so the footer still shows.
                try
                {
                    Console.WriteLine("Report uploaded: " + UploadClient.UploadAnonymously(json));
                }
                catch (Exception e)
                {
                    CommonUtils.PrintException(e, "uploading the report");
                }
            }
            handler.DisplayFooter();
        }
    }
}
