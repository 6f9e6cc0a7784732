/*
 * Static helpers shared by the analyzers. They cover colored console output, regex extraction of
 * codes, file names and paths from log lines, and report writers for the console and for a UTF-16
 * file. IdentifyActionObjectCategory classifies what a failing MSI action touched by trying
 * patterns in a fixed order and writes the result through its ref parameters. ProcessXDMILog reads
 * the installer's own log backwards to find the failing binary and the MSI log it wrote, then
 * hands that log back as a full path through its out parameter. Most finders return the first
 * regex match, or a marker string such as "Unknown" when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrotro.MSILogAnalyzer
{
    public static class Util
    {
        /// <summary>
        /// Writes InitialCaption and CaptionText on one line in the given colors, then restores the
        /// colors that were active before the call.
        /// </summary>
        public static void PrintInfo(string InitialCaption, string CaptionText, ConsoleColor foreground, ConsoleColor background)
        {
            ConsoleColor defbackground = Console.BackgroundColor;
            ConsoleColor defforeground = Console.ForegroundColor;
            Console.BackgroundColor = background;
            Console.ForegroundColor = foreground;
            Console.WriteLine(InitialCaption + CaptionText);
            Console.BackgroundColor = defbackground;
            Console.ForegroundColor = defforeground;
        }

        /// <summary>
        /// Returns "Major.Minor.Build.Revision", or an empty string when the assembly or its name
        /// is null.
        /// </summary>
        public static string GetAssemblyVersion(Assembly assembly)
        {
            string ver = string.Empty;
            if (assembly != null)
            {
                AssemblyName name = assembly.GetName();
                if (name != null)
                {
                    ver = string.Format(CultureInfo.CurrentCulture, "{0}.{1}.{2}.{3}", name.Version.Major, name.Version.Minor, name.Version.Build, name.Version.Revision);
                }
            }

            return ver;
        }

        /// <summary>
        /// Returns the text after startSeparator, up to the next endSeparator searched from that
        /// point; e.g. ("{Select} x", "{", "}") gives "Select". If the end separator is null or not
        /// found, the rest of the string is returned. Null is returned when the start separator is
        /// absent. Comparisons are culture-sensitive.
        /// </summary>
        public static string FindToken(string sourceInput, string startSeparator, string endSeparator)
        {
            int indexOfStartSeparator = sourceInput.IndexOf(startSeparator, StringComparison.CurrentCulture);
            if (indexOfStartSeparator == -1)
            {
                return null;
            }
            if (endSeparator != null)
            {
                int indexOfEndSeparator = sourceInput.IndexOf(endSeparator, indexOfStartSeparator + startSeparator.Length, StringComparison.CurrentCulture);
                if (indexOfEndSeparator != -1)
                {
                    return sourceInput.Substring(indexOfStartSeparator + startSeparator.Length, indexOfEndSeparator - indexOfStartSeparator - startSeparator.Length);
                }
                else
                {
                    return sourceInput.Substring(indexOfStartSeparator + startSeparator.Length);
                }
            }
            else
            {
                return sourceInput.Substring(indexOfStartSeparator + startSeparator.Length);

            }//end endSeparator check
        }//end of FindToken

        public static string FindErrorCode(string input)
        {
            // The first match wins: a 0x hex value of up to 8 digits, or 1 to 8 decimal digits
            // preceded by a space and not followed by "x". E.g. "failed with error 1603" gives
            // "1603", and "returned 0x80070005" gives "0x80070005".
            string regexp = @"0[xX][0-9a-fA-F]{1,8}|(?<= )\d{1,8}(?!x)";
            MatchCollection mc = Regex.Matches(input, regexp);
            foreach (Match m in mc)
            {
                return m.Value;
            }
            return "Unknown";
        }

        /// <summary>
        /// This method will determine if install was a Obrotro or third-party one
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static Boolean IsObrotroInstaller(string input)
        {
            // Case-sensitive substring test on the literal name.
            if (input.Contains("Obrotro"))
                return true;
            else
            {
                return false;
            }
        }

        /// <summary>
        ///This will extract the first exe or msi it finds 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static String FindBinaryName(string input)
        {
            // Takes the run of characters before the extension that contains no backslash or
            // single quote, so a path yields only its file name: "C:\pkg\Setup Tool.exe" gives
            // "Setup Tool.exe". Extensions match only in the exact spellings listed.
            string regexp = @"[^\\']*(\.)(exe|msi|Msi|EXE|Exe)";
            MatchCollection mc = Regex.Matches(input, regexp);
            foreach (Match m in mc)
            {
                return m.Value;
            }
            return "UnknownBinary";

        }//end FindBinaryName

        public static String FindDriverName(string input)
        {
            // Same pattern as FindBinaryName, for .inf or .INF: "C:\Drivers\oem12.inf" gives
            // "oem12.inf". Returns null when there is no match, which AnalyzeAndPrint tests before
            // going on.
            string regexp = @"[^\\']*(\.)(inf|INF)"; ;
            MatchCollection mc = Regex.Matches(input, regexp);
            foreach (Match m in mc)
            {
                return m.Value;
            }
            return null;

        }//end FindDriverName

        public static string FindMSILogFileName(string MIFailingBinary, string input)
        {
            string regexp;

            // A run of word characters right after a backslash, then any character (the dot is
            // unescaped) and "txt": "\logs\Setup_1.txt" gives "Setup_1.txt".
            regexp = @"(?<=\\)(\w{1,})(.txt)";

            MatchCollection mc = Regex.Matches(input, regexp);
            foreach (Match m in mc)
            {
                return m.Value;
            }
            return null;

        }//end MSILogFileName


        /// <summary>
        /// Strips a trailing .MSI or .EXE, then everything from the last underscore, and looks the
        /// rest up in appSettings; the setting's text after its first colon is the owner. E.g.
        /// "foo_x64.msi" becomes "FOO_X64" and then the key "FOO", and a setting "Team:Owner"
        /// returns "Owner". The key is always the uppercased name.
        /// </summary>
        public static string FindComponentOwner(string MSIName)
        {
            MSIName = MSIName.ToUpper();
            ConfigurationManagerHelper cmh = new ConfigurationManagerHelper();
            string componentBaseName;

            //we are going to strip off the file extension so that we have the
            if (MSIName.ToUpper().Contains(".MSI"))
            {
                componentBaseName = MSIName.Substring(0, MSIName.ToUpper().LastIndexOf(".MSI"));

            }
            else
            {
                // A name with neither ".MSI" nor ".EXE" is used whole.
                componentBaseName = MSIName.Contains(".EXE") ? MSIName.Substring(0, MSIName.ToUpper().LastIndexOf(".EXE")) : MSIName;

            }//end File extension stripping

            //now there are cases of subinstallers
            string taToFind = componentBaseName;
            if (componentBaseName.Contains("_"))
            {
                taToFind = componentBaseName.Substring(0, componentBaseName.LastIndexOf("_"));
            }

            // The settings lookup happens only when cmh.Exists() returns true; otherwise the fixed
            // fallback text is returned.
            if (cmh.Exists())
            {
                //all of these are defined in Configuration.config

                char[] chars = { ':' };

                string ownerName = ConfigurationManager.AppSettings[taToFind];

                if (ownerName != null && ownerName != "")
                {
                    return ConfigurationManager.AppSettings[taToFind].Split(chars)[1];
                }

            }

            return "Unknown Msi Owner";


        }//end FindComponentOwner

        /// <summary>
        /// Sets the failing action's object category to better assist in troubleshooting. 
        /// Most helpful on 1316, 1721, 2753
        /// </summary>
        /// <param name="sourceInput"></param>
        public static void IdentifyActionObjectCategory(string sourceInput, string errorCode, string actionName, ref ObjectCategory category, ref string actionObj)
        {
            //the #1 thing is to check if the sourceInput has a Registry key in it
            String RegPattern = "(HKLM|HKEY_|HKCU|HKCR|HKU|HKCC)([^\\/\\:\\*\\?\\<\\>\"\\| \"',]+(\\\\){0,1})+";

            // Checks run in this order, and the first that applies ends the search: a registry key
            // anywhere in the text, then the per-code rules. For other codes the order is a
            // stack-trace marker, a path under the folder name in the pattern, a file-like token,
            // and last a quoted name or a word ending in svc. category and actionObj are written
            // only on a match, so otherwise the caller keeps its values.
            MatchCollection mc = Regex.Matches(sourceInput, RegPattern);

            if (mc.Count >= 1)
            {
                category = ObjectCategory.Registry;
                // The first registry match is used with dots trimmed from both ends, e.g.
                // "HKLM\Software\X." becomes "HKLM\Software\X".
                actionObj = mc[0].Value;
                char[] charsToTrim = { '.' };
                actionObj = actionObj.Trim(charsToTrim);

                return;
            }


            //if no registry key, then we'll see what else we can do

            switch (errorCode)
            {
                //Error 26402. Could not create SChannel credentials due to an unknown error.
                case "26402":
                    if (sourceInput.Contains(errorCode))
                    {
                        // Takes the word that follows the numeric code in the pattern and any
                        // whitespace; category is left unchanged.
                        RegPattern = "(?<=-2147022651)(\\s+)([a-zA-Z0-9]+)";
                        mc = Regex.Matches(sourceInput, RegPattern);
                        if (mc.Count >= 1)
                        {
                            actionObj = mc[0].Value.Trim();
                        }
                    }

                    break;

                //for error 1721
                case "1721":
                    // Text after "command: " made of letters, dots, double quotes, spaces,
                    // underscores and apostrophes, trimmed.
                    RegPattern = "(?<=command: )([a-zA-Z.\" _']+)";
                    mc = Regex.Matches(sourceInput, RegPattern);
                    if (mc.Count >= 1)
                    {
                        category = ObjectCategory.File;
                        actionObj = mc[0].Value.Trim();
                    }
                    break;

                //for error 2753
                case "2753":
                    if (sourceInput.Contains(errorCode))
                    {
                        // The file name inside "File '...'", e.g. "File 'setup.dll'" gives
                        // "setup.dll".
                        RegPattern = "(?<=File ')([a-zA-Z0-9_.]+)";
                        mc = Regex.Matches(sourceInput, RegPattern);
                        if (mc.Count >= 1)
                        {
                            category = ObjectCategory.File;
                            actionObj = mc[0].Value.Trim();
                        }
                    }
                    break;

                default:
                    if (sourceInput.Contains(" --->"))
                    {
                        //if we have a stack trace, just give back the entire
                        //thing after " --->"
                        category = ObjectCategory.StackTrace;
                        // Everything after the first " --->", with no trimming.
                        actionObj = sourceInput.Substring(sourceInput.IndexOf(" --->") + " --->".Length);
                        break;
                    }
                    //go with MUCH lower accuracy by expecting a path
                    RegPattern = "(Obrotro\\\\[^\\\\\\/\\:\\*\\?\\<\\>\"\\|]+(\\\\){0,1})+([^\\\\\\/\\:\\*\\?\\<\\>\"\\|\"',]+(\\\\){0,1})+";
                    // The path must begin with the folder name written in the pattern, followed by
                    // a backslash.
                    mc = Regex.Matches(sourceInput, RegPattern);
                    if (mc.Count >= 1)
                    {
                        //sometimes we're left with an executable + some parameters
                        category = ObjectCategory.File;
                        String found = mc[0].Value;
                        int lastSlash = found.LastIndexOf("\\");
                        // Cuts off arguments after the executable. For "Obrotro\App\run.exe /q"
                        // it keeps "Obrotro\App\run.exe".
                        int nextSpace = found.IndexOf(" ", lastSlash);
                        if (nextSpace > 0)
                        {
                            actionObj = found.Substring(0, nextSpace);
                        }
                        else
                        {
                            actionObj = found;
                        }
                        break;
                    }

                    string WindowsExpression = "";
                    // A Windows\... path is only remembered here, so that file tokens inside it
                    // can be skipped below.
                    RegPattern = "(Windows\\\\[^\\\\\\/\\:\\*\\?\\<\\>\"\\|]+(\\\\){0,1})+([^\\\\\\/\\:\\*\\?\\<\\>\"\\| \"',]+(\\\\){0,1})+";
                    mc = Regex.Matches(sourceInput, RegPattern);
                    if (mc.Count >= 1)
                    {
                        //key off of Windows
                        WindowsExpression = mc[0].Value;
                    }

                    // Tokens of three or more word characters followed by at least one dotted
                    // part, preceded by a quote, backslash, space or pipe, e.g. "setup.exe" or
                    // "Foo.Bar.dll".
                    RegPattern = "(?<=['|\\\\|\"| ])(\\w){3,}((\\.)+(\\w)+)+";

                    mc = Regex.Matches(sourceInput, RegPattern);
                    if (mc.Count >= 1)
                    {
                        foreach (Match m in mc)
                        {
                            //skip temp directories
                            if (m.Value.Contains(".tmp"))
                            {
                                // A .tmp token ends the whole method at once: category and
                                // actionObj stay unchanged and the service check is skipped.
                                return;
                            }

                            //if the found match is inside of the WindowsExpression, then go on to the next candidate
                            if (!String.IsNullOrEmpty(WindowsExpression) &&
                                WindowsExpression.Contains(m.Value))
                            {
                                //go on to the next
                                continue;
                            }

                            //do not count if we see the same EXE name as our failing action
                            if (m.Value.Equals(actionName))
                            {
                                //go on to the next
                                continue;
                            }


                            //we have our candidate to return
                            category = ObjectCategory.File;
                            actionObj = m.Value;
                            return;
                        }
                    }

                    //try the service
                    RegPattern = "(?<=')(\\w|\\s)+(?=')|(?<='| )([a-zA-Z]+)(svc|Svc|SVC)";
                    // Either text between single quotes, or a word ending in svc after a quote or
                    // space; the first match of either kind is used.
                    mc = Regex.Matches(sourceInput, RegPattern);
                    if (mc.Count >= 1)
                    {
                        category = ObjectCategory.Service;
                        actionObj = mc[0].Value;

                        break;
                    }

                    break;
            }//end switch





        }

        /// <summary>
        /// This method will find occurrences of paths in IMI logs and replace with a prettier name
        /// </summary>
        /// <param name="sourceInput"></param>
        public static string ProcessPaths(string sourceInput)
        {
            // Replaces each drive-letter path in the text with "<somepath>" plus the path's last
            // backslash and file name, e.g. "C:\Users\a\setup.log" becomes "<somepath>\setup.log".
            // Paths ending in lowercase ".tmp" become "<somepath>\<somefile.tmp>". Matches come
            // from the original text while replacements go into the builder, and each Replace
            // changes every copy of that path.
            StringBuilder sb = new StringBuilder();
            sb.Append(sourceInput);

            string RegPattern = @"(?:[a-zA-Z]\:(\\)[^\\\/\:\*\?\<\>\""\|]+(\\){0,1})+([^\\\/\:\*\?\<\>\""\| ""',]+(\\){0,1})+";

            MatchCollection mc = Regex.Matches(sourceInput, RegPattern);
            foreach (Match m in mc)
            {
                string mBreak = m.Value;
                //if we see a tmp file, this doesn't give much information...something like
                //c:\foo\bar.tmp..so we'll abbreviate to %tmp%
                if (mBreak[mBreak.Length - 4] == '.' && mBreak[mBreak.Length - 3] == 't' && mBreak[mBreak.Length - 2] == 'm' && mBreak[mBreak.Length - 1] == 'p')
                {
                    string tmpVal = "<somepath>" + @"\" + "<somefile.tmp>";
                    sb.Replace(mBreak, tmpVal);
                }
                else
                {
                    //for all other cases return an abbreviated path + filename 
                    string commonVal = "<somepath>" + mBreak.Substring(mBreak.LastIndexOf(@"\"));
                    sb.Replace(mBreak, commonVal);
                }
            }

            return sb.ToString();

        }//end ProcessPaths

        /// <summary>
        /// Prints the product summary in green, then either the issue details in red or the
        /// no-errors line, depending on whether ErrorCode is the string "0".
        /// </summary>
        public static void PrintMSILogAnalysisInfo(MsiInfo mInfo, MsiErrorInfo eInfo)
        {
            PrintInfo(Resources.Resources.ProductName_text, " " + mInfo.ProductName, ConsoleColor.Green, ConsoleColor.Black);
            PrintInfo(Resources.Resources.ProductMsi_text, " " + mInfo.ProductMsi, ConsoleColor.Green, ConsoleColor.Black);
            PrintInfo(Resources.Resources.ProductVersion_text, " " + mInfo.ProductVersion, ConsoleColor.Green, ConsoleColor.Black);
            PrintInfo("Manufacturer Name: ", mInfo.MsiManufacturerName, ConsoleColor.Green, ConsoleColor.Black);
            PrintInfo("Install Type: ", " " + eInfo.TheInstallType, ConsoleColor.Green, ConsoleColor.Black);
            PrintInfo(Resources.Resources.MSIReturnCode_text, " " + mInfo.MainEngineReturnCode, ConsoleColor.Green, ConsoleColor.Black);

            // ErrorCode is compared as text, and only exactly "0" counts as no error.
            if (eInfo.ErrorCode != "0")
            {
                PrintInfo(Resources.Resources.IssueDetails_text, "", ConsoleColor.Red, ConsoleColor.Yellow);
                foreach (string m in eInfo.MsisMessages)
                {
                    PrintInfo(m, "", ConsoleColor.Red, ConsoleColor.Black);
                }
                foreach (string m in eInfo.UnknownMessages)
                {
                    PrintInfo(m, "", ConsoleColor.Red, ConsoleColor.Black);
                }
                PrintInfo(Resources.Resources.FailureErrorCode_text, " " + eInfo.ErrorCode, ConsoleColor.Red, ConsoleColor.Yellow);
                PrintInfo(Resources.Resources.FailingAction_text, " " + eInfo.Action, ConsoleColor.Red, ConsoleColor.Yellow);
                PrintInfo("Action Time: ", " " + eInfo.ActionStartTime.ToString(), ConsoleColor.Red, ConsoleColor.Yellow);

                if (!String.IsNullOrEmpty(eInfo.Operation))
                {
                    PrintInfo(Resources.Resources.Operation_text, " " + eInfo.Operation, ConsoleColor.Red, ConsoleColor.Yellow);
                }
                if (!String.IsNullOrEmpty(eInfo.ActionData))
                {
                    PrintInfo(Resources.Resources.Data_text, " " + eInfo.ActionData, ConsoleColor.Red, ConsoleColor.Yellow);
                }

                PrintInfo("ObjectCategory:", " " + eInfo.ActionObjectCategory.ToString(), ConsoleColor.Red, ConsoleColor.Yellow);
                PrintInfo("ObjectInfo:", " " + eInfo.ActionObjectInfo, ConsoleColor.Red, ConsoleColor.Yellow);

            }
            else
            {
                PrintInfo(Resources.Resources.NoErrors_text, "", ConsoleColor.Green, ConsoleColor.Yellow);
            }
        }//end PrintMSILogAnalysisInfo


        /// <summary>
        /// Appends a newline and writes the text as UTF-16 little-endian bytes with no byte-order
        /// mark; byteCount equals dataBytes.Length, so the whole array is written.
        /// </summary>
        public static void PrintBytes(FileStream mFile, string inputStr)
        {
            inputStr += Environment.NewLine;
            byte[] dataBytes = UnicodeEncoding.Unicode.GetBytes(inputStr);
            int byteCount = UnicodeEncoding.Unicode.GetByteCount(inputStr);
            mFile.Write(dataBytes, 0, byteCount);
        }//end method

        /// <summary>
        /// Writes the same report as PrintMSILogAnalysisInfo to the file in the same order, adding
        /// the resolution and KB article from MsiLogAnalyzer.TroubleshootInfoInstance when they are
        /// present.
        /// </summary>
        public static void PrintAnalysisToFile(FileStream mFile, MsiInfo mInfo, MsiErrorInfo eInfo)
        {
            PrintBytes(mFile, Resources.Resources.ProductName_text + " " + mInfo.ProductName);
            PrintBytes(mFile, Resources.Resources.ProductMsi_text + " " + mInfo.ProductMsi);
            PrintBytes(mFile, Resources.Resources.ProductVersion_text + " " + mInfo.ProductVersion);
            PrintBytes(mFile, "Manufacturer Name: " + mInfo.MsiManufacturerName);
            PrintBytes(mFile, "Install Type: " + " " + eInfo.TheInstallType);
            PrintBytes(mFile, Resources.Resources.MSIReturnCode_text + " " + mInfo.MainEngineReturnCode);

            if (eInfo.ErrorCode != "0")
            {
                PrintBytes(mFile, Resources.Resources.IssueDetails_text);
                foreach (string m in eInfo.MsisMessages)
                {
                    PrintBytes(mFile, m);
                }
                foreach (string m in eInfo.UnknownMessages)
                {
                    PrintBytes(mFile, m);
                }
                PrintBytes(mFile, Resources.Resources.FailureErrorCode_text + " " + eInfo.ErrorCode);
                PrintBytes(mFile, Resources.Resources.FailingAction_text + " " + eInfo.Action);
                PrintBytes(mFile, "Action Time: " + " " + eInfo.ActionStartTime.ToString());

                if (!String.IsNullOrEmpty(eInfo.Operation))
                {
                    PrintBytes(mFile, Resources.Resources.Operation_text + " " + eInfo.Operation);
                }
                if (!String.IsNullOrEmpty(eInfo.ActionData))
                {
                    PrintBytes(mFile, Resources.Resources.Data_text + " " + eInfo.ActionData);
                }

                PrintBytes(mFile, "ObjectCategory: " + eInfo.ActionObjectCategory.ToString());
                PrintBytes(mFile, "ObjectInfo: " + eInfo.ActionObjectInfo);

                if (MsiLogAnalyzer.TroubleshootInfoInstance != null && !String.IsNullOrEmpty(MsiLogAnalyzer.TroubleshootInfoInstance.Resolution))
                {
                    PrintBytes(mFile, "Resolution: " + MsiLogAnalyzer.TroubleshootInfoInstance.Resolution);
                }

                if (MsiLogAnalyzer.TroubleshootInfoInstance != null && !String.IsNullOrEmpty(MsiLogAnalyzer.TroubleshootInfoInstance.KBArticle))
                {
                    PrintBytes(mFile, "CTX KB Article: " + MsiLogAnalyzer.TroubleshootInfoInstance.KBArticle);
                }


            }
            else
            {
                PrintBytes(mFile, Resources.Resources.NoErrors_text);
            }
        }//end PrintAnalysisToFile       

        /// <summary>
        /// This will print what we were able to find on setupapi log
        /// </summary>
        /// <param name="setupApiMessages"></param>
        public static void PrintSetupApiLogAnalysis(List<String> setupApiMessages)
        {
            // Writing Environment.NewLine with WriteLine outputs two line breaks.
            Console.WriteLine(Environment.NewLine);
            if (setupApiMessages != null && setupApiMessages.Count > 0)
            {
                PrintInfo("Driver/Device Failure Info: ", "", ConsoleColor.Yellow, ConsoleColor.Blue);


            }

            string operationName = "";
            string operationCode = "";

            // The first braced line without EXIT supplies the operation name, taken between the
            // first "{" and the next "}".
            foreach (string item in setupApiMessages)
            {
                Console.WriteLine("");
                if (String.IsNullOrEmpty(operationName) && item.Contains("{") && item.Contains("}") && !item.ToUpper().Contains("EXIT"))
                {
                    operationName = FindToken(item, "{", "}");
                    PrintInfo(item, "", ConsoleColor.Yellow, ConsoleColor.Black);

                }//end showing operation name
                else if ((String.IsNullOrEmpty(operationCode) && item.Contains("! ") || item.Contains("!!!")))
                {
                    // Because && binds tighter than ||, every "!!!" line lands here and replaces
                    // operationCode, while a "! " line does so only until a code has been
                    // recorded. FindErrorCode returns "Unknown" when the line has no code.
                    operationCode = FindErrorCode(item);
                    PrintInfo(item, "", ConsoleColor.Red, ConsoleColor.Black);

                }
                else
                {
                    PrintInfo(item, "", ConsoleColor.Yellow, ConsoleColor.Black);

                }

            }
            Console.WriteLine("");
            // Both summary lines print even when nothing was found, in which case their values are
            // empty.
            PrintInfo("Failing Device Operation: ", operationName, ConsoleColor.Red, ConsoleColor.Blue);
            Console.WriteLine("");
            PrintInfo("Failing Device Exit Code: ", operationCode, ConsoleColor.Red, ConsoleColor.Blue);


        }

        /// <summary>
        /// This method will extract the first hex or number it finds
        /// a return value of unknown means not found
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string FindExitCode(string input)
        {
            // Like FindErrorCode, but the lookbehind is empty, so digits need no leading space:
            // "exit(0x00000000)" gives "0x00000000", and "code 5" gives "5".
            string rxExitCode = @"0[xX][0-9a-fA-F]{1,8}|(?<=)\d{1,8}(?!x)";
            MatchCollection mc = Regex.Matches(input, rxExitCode);
            foreach (Match m in mc)
            {
                return m.Value;
            }

            return "Unknown";
        }//end of find exitcode

        public static string FindProductMsi(string input)
        {
            // A run of word characters after a backslash, then any character and "msi":
            // "C:\pkg\Foo.msi" gives "Foo.msi". The match is case-sensitive.
            string productMsiRegExp = @"(?<=\\)\w{1,}.msi";

            MatchCollection matchCollection = Regex.Matches(input, productMsiRegExp);

            foreach (Match m in matchCollection)
            {
                return m.Value;
            }
            return "Unknown";

        }//end of findproductMSI

        /// <summary>
        /// aggregates and preprocesses RalveVan log
        /// </summary>
        /// <param name="MILogDirectory"></param>
        /// <param name="MSILogFile"></param>
        public static void ProcessXDMILog(string MILogDirectory, out string MSILogFile)
        {
            // Reads the installer log in the given folder from its last line backwards, buffering
            // each line, until the outcome is known. Early exits print a verdict and return: a
            // restart request, a success return, or an unexpected PROC line before any error.
            // Otherwise it records the failing binary from $ERR$ lines and, at the matching
            // "Starting synchronous process" line, the MSI log name. MSILogFile is empty on every
            // early return.
            string failingMSI = "";
            // The log file name is fixed; only the folder comes from the caller.
            string metaInstallLog = MILogDirectory + @"\RalveVan Installation.log";
            MSILogFile = "";

            PrintInfo("Processing file " + metaInstallLog + " ...", "", ConsoleColor.Green, ConsoleColor.Black);

            List<String> failedMessages = new List<String>();
            Boolean errFound = false;
            Boolean excFound = false;
            Boolean finished = false;

            foreach (string line in File.ReadLines(metaInstallLog).Reverse())
            {
                //aggregate the lines
                failedMessages.Add(line);

                //see if we already hit 1notice message
                if (errFound)
                {
                    // Once an error has been seen, the next PROC line met going upward marks where
                    // the failing step began, so the scan stops.
                    if (line.Contains(" PROC "))
                    {
                        break;
                    }
                }

                if (line.Contains("To complete the process, restart the machine."))
                {
                    PrintInfo("No errors detected. Dont forget to restart the machine if you havent.", "", ConsoleColor.Black, ConsoleColor.Yellow);
                    return;
                }

                //with patches, we have seen there are proc messages in one log, but success means we were successful. in that case just return
                //No Exit statements in patch logs
                if (line.Contains(" PROC ") && !line.Contains("PROC  : RalveVanSetup:InstallComponent: Exit"))
                {
                    // Before any error, a PROC line other than an InstallComponent exit means the
                    // log ended mid-run; RemoveDirectoryRecursiveDelayed lines are let through.
                    if (!line.Contains("RalveVanSetup:CoreUtilities.RemoveDirectoryRecursiveDelayed"))
                    {
                        if (!errFound)
                        {
                            PrintInfo("Installation probably did not complete. Look for any dialogs from the installer and installer logs under %TEMP%\\Obrotro", "", ConsoleColor.Red, ConsoleColor.Yellow);
                            return;
                        }
                    }
                }

                //patch scenarios. One of two things can happen. There was a success in the patch or there are more log lines
                if (finished && !errFound)
                {
                    // Only PROC lines let through by the check above can reach this test.
                    if (line.Contains(" PROC ") && !line.Contains("PROC  : RalveVanSetup:InstallComponent: Exit"))
                    {
                        PrintInfo("No Errors Detected", "", ConsoleColor.Black, ConsoleColor.Yellow);
                        return;
                    }

                }


                if (line.Contains("InstallationManager returned "))
                {
                    // finished records that the overall return line was seen; a Success result
                    // ends the method at once.
                    finished = true;
                    if (line.Contains("Success"))
                    {
                        PrintInfo("No Errors Detected", "", ConsoleColor.Black, ConsoleColor.Yellow);
                        return;
                    }

                }

                //look for the first $Err$ statement
                if (line.Contains("$ERR$"))
                {
                    errFound = true;
                    // The binary name comes only from these three kinds of $ERR$ line; a later
                    // match, which is earlier in the file, replaces it.
                    if (line.Contains("Recording installation failure") || line.Contains("About to install MSI File") || line.Contains("InstallComponent: Failed to install component"))
                    {
                        if (line.ToUpper().Contains(".MSI"))
                        {
                            failingMSI = FindBinaryName(line);
                        }
                        else if (line.Contains(".exe"))
                        {
                            failingMSI = FindBinaryName(line);
                        }
                    }
                }

                //exit out if we find a message indicating a generic exception
                if (line.Contains("$EXC$"))
                {
                    excFound = true;
                }

                // After an $EXC$ line, the first non-$EXC$ line above it ends the scan, so the
                // whole run of exception lines is kept.
                if (excFound)
                {
                    if (!line.Contains("$EXC$"))
                    {
                        PrintInfo("Exception occured in Metainstaller", "", ConsoleColor.Yellow, ConsoleColor.Red);
                        errFound = true;
                        break;
                    }
                }

                //check the MSI file and extract the log file name if we find one
                //else print what we found if an exe fails
                if (!String.IsNullOrEmpty(failingMSI) && failingMSI.ToUpper().Contains(".MSI") && line.Contains("Starting synchronous process "))
                {
                    // Takes the .txt log name from the command line that launched the failing MSI.
                    MSILogFile = FindMSILogFileName(failingMSI, line);
                    break;
                }
                else if (errFound && line.Contains("Starting synchronous process "))
                {
                    // When no MSI name is known, an error plus this launch line takes the binary
                    // name from the command line itself, and the scan stops here either way.
                    if (line.ToUpper().Contains(".MSI"))
                    {
                        failingMSI = FindBinaryName(line);
                        break;

                    }
                    else if (line.ToUpper().Contains(".EXE"))
                    {
                        failingMSI = FindBinaryName(line);
                        break;
                    }
                    break;
                }
                //see if we've reached the beginning of current log
                else if (line.Contains("Start of new log"))
                {
                    // Only the latest run in an appended log is scanned.
                    break;
                }

            }//end loop through lines of XD Install log

            // Reverses the buffer so the lines print in file order.
            failedMessages.Reverse();

            //finish processing
            foreach (string fElement in failedMessages)
            {
                PrintInfo(fElement, "", ConsoleColor.Red, ConsoleColor.Black);

            }

            //let user know failing MSI's
            if (!String.IsNullOrEmpty(failingMSI))
            {
                PrintInfo("Failing Binary: ", failingMSI, ConsoleColor.Red, ConsoleColor.Yellow);
            }


            // With no MSI log name, a failure that was not an exception points the user to the
            // temp logs. The exception is the package matched by the name test below: its log is
            // looked for on the system drive and, if found, returned as a full path.
            if (String.IsNullOrEmpty(MSILogFile) && errFound && !excFound)
            {
                //special XA case
                if (failingMSI.ToUpper().Contains("CITRIXSTOREFRONT"))
                {
                    // GetPathRoot of the system directory gives the system drive root, e.g. "C:\".
                    string mSFLogPath = Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\Temp\Storefront\";

                    // A missing folder gives an empty array, so GetFiles is never called on it.
                    String[] mSFLogFile = Directory.Exists(mSFLogPath) ? Directory.GetFiles(mSFLogPath, "ObrotroMsi-Citrixstorefront*") : new String[0];

                    if (mSFLogFile.Length == 0)
                    {
                        PrintInfo(@"\nCheck logs under %TEMP% directory", "", ConsoleColor.Red, ConsoleColor.Yellow);
                    }
                    else
                    {
                        // The first matching file is used.
                        FileInfo storefrontFile = new FileInfo(mSFLogFile[0]);

                        MSILogFile = storefrontFile.FullName;

                        PrintInfo(@"\nChecking Storefront Log file " + MSILogFile, "", ConsoleColor.Red, ConsoleColor.Yellow);

                    }

                }
                else
                {
                    PrintInfo(@"\nCheck logs under %TEMP% directory", "", ConsoleColor.Red, ConsoleColor.Yellow);
                }
            }//end errfound and no exc
            else if (String.IsNullOrEmpty(MSILogFile) && !errFound)
            {
                PrintInfo("No Errors Detected", "", ConsoleColor.Black, ConsoleColor.Yellow);

            }
            else if (String.IsNullOrEmpty(MSILogFile) && excFound)
            {
                PrintInfo(@"\nCheck logs under %TEMP%\Obrotro directory", "", ConsoleColor.Red, ConsoleColor.Yellow);
            }
            else
            {
                if (!String.IsNullOrEmpty(MSILogFile))
                {
                    PrintInfo("Failing MSI Log file: ", MSILogFile, ConsoleColor.Red, ConsoleColor.Yellow);
                }

                // MSILogFile holds only a file name here. It becomes a full path if the file is in
                // the folder itself or in its "MSI Log Files" subfolder, and stays a bare name
                // otherwise.
                if (File.Exists(MILogDirectory + @"\" + MSILogFile))
                {
                    MSILogFile = MILogDirectory + @"\" + MSILogFile;
                }
                else if (Directory.Exists(MILogDirectory + @"\MSI Log Files") && File.Exists(MILogDirectory + @"\MSI Log Files\" + MSILogFile))
                {
                    MSILogFile = MILogDirectory + @"\MSI Log Files\" + MSILogFile;
                }
                else
                {
                    PrintInfo("MSI log file " + MSILogFile + " not found. Exiting...", "", ConsoleColor.Red, ConsoleColor.Yellow);

                }

            }//end everything else

        }//end ProcessXDMILog
    }

}
