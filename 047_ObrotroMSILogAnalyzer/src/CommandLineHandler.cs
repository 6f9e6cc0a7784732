/*
 * Turns the command-line arguments into options and then decides which MSI log to analyze. Process
 * must be called first: it builds the option dictionary through ParseOption, then resolves
 * MsiLogFile either directly from -msilogfile or by locating an installer log folder and handing
 * it to Util.ProcessXDMILog. That folder is given with -metainstallerlogfolder or discovered under
 * the temp folder. The Check properties, UploadToCIS, Mode and SessionGuid all read the same
 * dictionary, so reading them before Process throws NullReferenceException. Failures are reported
 * on the console followed by the footer rather than thrown, leaving MsiLogFilePath unset.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Obrotro.MSILogAnalyzer
{
    // This class handles the command line parameters
    public class CommandLineHandler : ICommandLine
    {
        /// <summary>
        /// Keys are lowercased option names including the leading dash; a value is null for a bare
        /// flag, or the lowercased following tokens joined by "|", except for the single-path
        /// shortcut in ParseOption, which keeps the original case.
        /// </summary>
        private Dictionary<string, string> mOptions
        {
            get;
            set;
        }
        private string MsiLogFile
        {
            get;
            set;
        }

        private string Session
        {
            get;
            set;
        }

        public void Process(string[] args)
        {
            ParseOption(args);

            // Stays empty unless a folder is found; the final Directory.Exists check treats the
            // empty string as not found.
            string XdsetupFolder = "";
            string msiLogFilePath = "";

            // Valid parameter argument has been provided.
            if (SessionGuidCheck)
            {
                // A supplied session id keeps the lowercasing done by ParseOption, and a bare
                // -sessionid with no value leaves Session null; without the option a fresh GUID is
                // generated.
                Session = getArgValue("-sessionid");
            }
            else
            {
                Session = System.Guid.NewGuid().ToString();
            }

            // -msilogfile takes priority over every other mode, including -help, and both of its
            // outcomes return early, skipping the folder search and the final log check.
            if (MsiLogFileCheck)
            {
                string msilogfilepath = getArgValue("-msilogfile");
                if (System.IO.File.Exists(msilogfilepath))
                {
                    MsiLogFile = msilogfilepath;
                    return;
                }
                else
                {
                    Console.WriteLine("The path " + msilogfilepath + " doesnt exist . Please provide a valid path.");
                    DisplayFooter();
                    return;
                }
            }
            else if (MetainstallerLogFolderCheck)
            {
                string metainstallerlogfolder = getArgValue("-metainstallerlogfolder");
                char[] charsToTrim = { '\\' };
                // The null guard covers a bare flag with no value; trailing backslashes are
                // trimmed so the subfolder concatenations below don't produce a doubled separator,
                // e.g. "C:\logs\" becomes "C:\logs".
                metainstallerlogfolder = (metainstallerlogfolder ?? "").TrimEnd(charsToTrim);
                if (Directory.Exists(metainstallerlogfolder))
                {
                    // Tries the longer nested installer subfolder first, then the shorter one, and
                    // finally falls back to the given folder itself.
                    if (Directory.Exists(metainstallerlogfolder + @"\Obrotro\RalveVan Installer"))
                    {
                        XdsetupFolder = metainstallerlogfolder + @"\Obrotro\RalveVan Installer";
                    }
                    else if (Directory.Exists(metainstallerlogfolder + @"\RalveVan Installer"))
                    {
                        XdsetupFolder = metainstallerlogfolder + @"\RalveVan Installer";
                    }
                    else
                    {
                        XdsetupFolder = metainstallerlogfolder;
                    }
                }
            }
            else if (HelpCheck)
            {
                // Help only prints; XdsetupFolder stays empty and the HelpCheck test at the end
                // suppresses the not-found message.
                DisplayHelp();
            }
            else
            {
                //Need to get the Obrotro\\RalveVan Installer
                string tempFolderPath = Path.GetTempPath();

                string latestInstallationFolder = "";
                string[] FoldersInTempFolder;
                // Probes "1", "2", ... in order and stops at the first missing number, so with
                // folders 1, 2 and 4 present the loop settles on 2; the appended backslash makes
                // the later subfolder search start inside that folder.
                int numericFolder = 1;
                // There can be folders named "1", "2" etc in the temp folder. The highest numbered
                // such folder is the one we need.
                while (true)
                {
                    FoldersInTempFolder = Directory.GetDirectories(tempFolderPath, numericFolder.ToString());
                    if (FoldersInTempFolder.Length == 0)
                    {
                        break;
                    }
                    latestInstallationFolder = new DirectoryInfo(FoldersInTempFolder[0]).FullName + @"\";
                    numericFolder++;
                }

                // When no numbered folder exists, the installer subfolder is looked for directly
                // under the temp path instead.
                if (latestInstallationFolder != "")
                {
                    Console.WriteLine("Checking Obrotro\\Ralvevan Installer under " + latestInstallationFolder);
                    //We are checking this not in the current folder but previous executing folder path
                    //Giving this path as starting point	to go subfolders
                    FoldersInTempFolder = Directory.GetDirectories(latestInstallationFolder, @"Obrotro\RalveVan Installer");
                    if (FoldersInTempFolder.Length != 0)
                    {

                        XdsetupFolder = new DirectoryInfo(FoldersInTempFolder[0]).FullName;
                    }
                }
                else
                {
                    Console.WriteLine("Checking Obrotro\\Ralvevan Installer under " + tempFolderPath);
                    if (Directory.Exists(tempFolderPath + @"\Obrotro\RalveVan Installer"))
                    {
                        FoldersInTempFolder = Directory.GetDirectories(tempFolderPath, @"Obrotro\RalveVan Installer");
                        if (FoldersInTempFolder.Length != 0)
                        {
                            XdsetupFolder = new DirectoryInfo(FoldersInTempFolder[0]).FullName;
                        }
                    }
                }

            }

            // RalveVanInstallation.log - Metainstaller log file
            Console.WriteLine("Checking Ralvevan Installion.log under " + XdsetupFolder);
            // Only a folder that holds the metainstaller log is passed on; ProcessXDMILog reports
            // the MSI log path through its out parameter, which becomes MsiLogFile.
            if (Directory.Exists(XdsetupFolder))
            {
                string ralveVanInstLogFile = XdsetupFolder + @"\RalveVan Installation.log";
                Console.WriteLine("Checking file exists " + ralveVanInstLogFile + " ...");
                if (File.Exists(ralveVanInstLogFile))
                {
                    Util.ProcessXDMILog(XdsetupFolder, out msiLogFilePath);
                    MsiLogFile = msiLogFilePath;
                }
                else
                {
                    Console.WriteLine("RalveVan Installation.log not found....");
                    DisplayFooter();
                }
            }
            else if (!HelpCheck && !MsiLogFileCheck)
            {
                Console.WriteLine("RalveVan Installation.log not found....");
                DisplayFooter();
            }
        }


        // Parse the list of options and add them to the list
        private void ParseOption(string[] args)
        {
            mOptions = new Dictionary<string, string>();
            // A single argument naming an existing folder or file is taken as the matching option
            // without needing a dash, keeping its original case; anything else goes through the
            // dash-prefixed parsing below.
            if (args.Length == 1)
            {
                if (Directory.Exists(args[0]))
                {
                    mOptions.Add("-metainstallerlogfolder", args[0]);
                    return;
                }
                if (File.Exists(args[0]))
                {
                    mOptions.Add("-msilogfile", args[0]);
                    return;
                }
            }

            // Tokens before the first dash-prefixed option are ignored; e.g. "-upload No -mode 2"
            // yields "-upload" = "no" and "-mode" = "2", and a repeated option keeps its last
            // value because of the indexer assignment.
            for (int argIndex = 0; argIndex < args.Length; argIndex++)
            {
                string currentArg = args[argIndex].ToLower();
                if (currentArg.StartsWith("-"))
                {
                    string argValue = null;
                    // Consumes every following non-dash token, so "-msilogfile a b" stores "a|b";
                    // a value that itself starts with a dash is read as the next option instead.
                    while ((argIndex + 1 < args.Length) && (!args[argIndex + 1].StartsWith("-")))
                    {
                        argValue = argValue + (argValue == null ? "" : "|") + args[++argIndex].ToLower();
                    }
                    mOptions[currentArg] = argValue;
                }
            }
        }

        // Get the value of the given option, or null if it was not supplied
        private string getArgValue(string name)
        {
            // The dictionary uses its default case-sensitive comparer against lowercased keys, so
            // callers must pass lowercase names.
            if (mOptions.ContainsKey(name))
            {
                return mOptions[name];
            }
            return null;
        }

        /* To display help */
        public static void DisplayHelp()
        {

            // Maximum column size is 65
            //             |<----------------------------------------------------------->|
            Console.WriteLine();
            Console.WriteLine("Help");
            Console.WriteLine("******");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("To analyze msi log file:");
            Console.ResetColor();
            Console.WriteLine("The following parameter argument must be supplied ->");
            Console.WriteLine("    -msilogfile");
            Console.WriteLine();
            Console.WriteLine("For example:");
            Console.WriteLine("\"CyreNia.exe\" -msilogfile <msi log file path>");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("To analyze XenApp/RalveVan Metainstaller log file:");
            Console.ResetColor();
            Console.WriteLine("The following parameter argument must be supplied ->");
            Console.WriteLine("    -metainstallerlogfolder");
            Console.WriteLine();
            Console.WriteLine("For example:");
            Console.WriteLine("\"CyreNia.exe\" -metainstallerlogfolder <metainstaller log folder path>");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("To specify whether to upload faliure data points to Obrotro Insight Service:");
            Console.ResetColor();
            Console.WriteLine("The following parameter argument must be supplied ->");
            Console.WriteLine("    -upload [yes | no]");
            Console.WriteLine("The default setting is yes.");
            Console.WriteLine("\"CyreNia.exe\" -msilogfile <msi log file path> -upload no");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("To analyze Obrotro XenApp/Ralvevan faliure log file under temp folder ");
            Console.ResetColor();
            Console.WriteLine("For example:");
            Console.WriteLine("CyreNia.exe");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("To view help:");
            Console.ResetColor();
            Console.WriteLine("\"CyreNia.exe\" -help");

            Console.WriteLine();
        }

        /* To display header */
        public static void DisplayHeader()
        {
            OutputWriteLine();
            OutputWriteLine("***************");
            OutputWriteLine();
            OutputWriteLine(string.Format("{0} v{1}", "Obrotro MSI Log Analyzer", Util.GetAssemblyVersion(System.Reflection.Assembly.GetEntryAssembly())));
            OutputWriteLine();
            OutputWriteLine("***************");
            OutputWriteLine();
        }
        public void DisplayFooter()
        {
            System.Console.ForegroundColor = System.ConsoleColor.Green;
            System.Console.WriteLine();
            System.Console.WriteLine();
            System.Console.WriteLine("Any feedback to make this tool more useful is most welcome. Kindly provide feedback using https://feedback.example/webforms/loganalyzer");
            System.Console.ResetColor();
            System.Console.WriteLine();
        }
        private static void OutputWriteLine(string format = "", params object[] args)
        {
        }
        /// <summary>
        /// Each check only tests key presence, so an option given with no value still counts.
        /// </summary>
        public bool HelpCheck { get { return mOptions.ContainsKey("-help"); } }

        public bool MsiLogFileCheck { get { return mOptions.ContainsKey("-msilogfile"); } }

        public bool MetainstallerLogFolderCheck { get { return mOptions.ContainsKey("-metainstallerlogfolder"); } }

        public bool SessionGuidCheck { get { return mOptions.ContainsKey("-sessionid"); } }

        public bool ModeCheck { get { return mOptions.ContainsKey("-mode"); } }

        /// <summary>
        /// Upload defaults to on: a missing option, a bare flag or "yes" (in any case, since values
        /// are lowercased) give true; any other value, such as "no" or "yes|x", gives false.
        /// </summary>
        public bool UploadToCIS
        {
            get
            {
                if (!mOptions.ContainsKey("-upload"))
                    return true;

                if (string.IsNullOrEmpty(mOptions["-upload"]) || mOptions["-upload"] == "yes")
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Unset until Process resolves a log, either from -msilogfile or from ProcessXDMILog.
        /// </summary>
        public string MsiLogFilePath { get { return MsiLogFile; } }
        public string SessionGuid
        {
            get { return Session; }
        }
        /// <summary>
        /// Returns the lowercased option text, "0" when the option is absent, or null for a bare
        /// -mode flag.
        /// </summary>
        public string Mode
        {
            get
            {
                if (mOptions.ContainsKey("-mode"))
                {
                    return mOptions["-mode"];
                }
                else
                {
                    return "0";
                }
            }
        }
        /// <summary>
        /// Reads the file version resource of the executing assembly's file, which can differ from
        /// its assembly version.
        /// </summary>
        public static string AppVersion
        {
            get { return System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion; }
        }
    }
}
