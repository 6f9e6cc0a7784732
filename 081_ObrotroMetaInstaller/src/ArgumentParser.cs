/*
 * Turns a raw command-line array into installer settings by walking it with one shared cursor,
 * `index`, that every reader advances. Switches start with '-' or '/', and GetOption normalises
 * them to upper case with no prefix so they can be matched against the CommandArguments constants.
 * Three entry points each reset the cursor to zero and scan the whole array. ParseApplicationType
 * and PreParse skip bare values and swallow every error. Parse demands a switch at each position,
 * stores results on InstallationEnvironment.UserPrefs, and on any MetaInstallerException shows
 * help and rethrows. Value readers consume the tokens that follow a switch, so each switch's value
 * is never read again as a switch.
 */
using System;
using System.Windows.Forms;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.Properties;
using System.Collections.ObjectModel;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Derived classes pass the installable groups through the protected constructor and supply the
    /// help text by overriding GetCommandLineHelp.
    /// </summary>
    public class ArgumentParser
    {
        #region Properties
        /// <summary>
        /// Gets the args.
        /// </summary>
        /// <value>The args.</value>
        protected string[] Args
        {
            // This is the same array the cursor walks, so derived classes can read tokens here
            // without moving `index`.
            get { return args; }
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// The map from command line strings to install (optional) component groups
        /// </summary>
        private Dictionary<string, IInstallableComponentGroup> argToGroupMap = new Dictionary<string, IInstallableComponentGroup>();

        /// <summary>
        /// The raw list of arguments
        /// </summary>
        private string[] args;

        /// <summary>
        /// The current location in the list of arguments
        /// </summary>
        private int index;
        #endregion

        /// <summary>
        /// Keys are prefix-free upper-case option names, the form GetOption returns. The value
        /// decides whether MissingParamTest throws or only logs when that option's value turns out
        /// to be another option name.
        /// </summary>
        public Dictionary<string, bool> OptionThrows { get; private set; }

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ArgumentParser"/> class.
        /// </summary>
        /// <param name="args">The args.</param>
        public ArgumentParser(string[] args) : this(args, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ArgumentParser"/> class.
        /// </summary>
        /// <param name="args">The args.</param>
        protected ArgumentParser(string[] args, ICollection<IInstallableComponentGroup> availableGroups)
        {
            OptionThrows = new Dictionary<string, bool>();

            // All entries start as false, so MissingParamTest only logs for these options unless a
            // caller changes an entry through this public dictionary.
            OptionThrows.Add("NOREBOOT", false);
            OptionThrows.Add("QUIET", false);
            OptionThrows.Add("PASSIVE", false);
            OptionThrows.Add("LOGPATH", false);
            OptionThrows.Add("VERBOSELOG", false);
            OptionThrows.Add("REMOVE", false);
            OptionThrows.Add("REMOVEALL", false);
            OptionThrows.Add("COMPONENTS", false);
            OptionThrows.Add("EXCLUDE", false);
            OptionThrows.Add("POSTINSTALLTASK", false);
            OptionThrows.Add("INSTALLDIR", false);
            OptionThrows.Add("TEMPDIR", false);
            OptionThrows.Add("HELP", false);
            OptionThrows.Add("?", false);
            OptionThrows.Add("H", false);
            OptionThrows.Add("ALTERNATEPATH", false);
            OptionThrows.Add("NORESUME", false);
            OptionThrows.Add("NOSPLASHSCREEN", false);
            OptionThrows.Add("DISABLEOSCHECK", false);
            OptionThrows.Add("SENDEXPERIENCEMETRICS", false);
            OptionThrows.Add("XENAPP", false);
            OptionThrows.Add("RALVEVAN", false);
            OptionThrows.Add("IGNORE_HW_CHECK_FAILURE", false);
          
            // The public constructor passes null, which leaves the map empty; then every
            // COMPONENTS value fails in GetComponentGroup as an unrecognised argument.
            if (availableGroups != null)
            {
                foreach (IInstallableComponentGroup group in availableGroups)
                {
                    // The indexer overwrites instead of adding, so two groups whose names match
                    // ignoring case do not throw; the later group wins.
                    argToGroupMap[group.CommandLineName.ToUpper(CultureInfo.InvariantCulture)] = group;
                }
            }

            // The cursor field is not set here, so it starts at 0. Each parse method resets it
            // anyway.
            this.args = args;
        }
        #endregion

        /// <summary>
        /// Dynamically extracts all available component groups and adds auto generated usage instructions to the
        /// help string.
        /// </summary>
        /// <param name="prefix">Message string that presides the help message.</param>
        /// <param name="groups">All available component groups</param>
        /// <returns>Help string containing auto generated content to that specify the component groups available for install</returns>
        protected virtual string GetCommandLineHelp(string prefix, string groups)
        {
            // With this base version the help shown by ShowHelp is empty; only an override
            // supplies real text.
            return string.Empty;
        }

        /// <summary>
        /// Checks if any more arguments are available in the list for processing.
        /// </summary>
        /// <returns>True if more arguments exist, otherwise false</returns>
        protected bool MoreArgumentsExist()
        {
            // This is true while the cursor still points inside the array. Readers that consume a
            // value after a switch check it first, so they never index past the end.
            return (index < args.Length);
        }


        /// <summary>
        /// Return the next non-switch argument
        /// </summary>
        /// <returns>The next argument, otherwise an empty string</returns>
        protected static string GetOption(string arg, bool needToThrow)
        {
            // For example, "/quiet" becomes "QUIET" and "--LogPath" becomes "LOGPATH", because
            // TrimStart removes every leading '-' and '/'. An unprefixed token is returned as it
            // was, not upper-cased, unless needToThrow makes it an error.
            if (arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal))
            {
                arg = arg.TrimStart(new char[] { '-', '/' });
                arg = arg.ToUpperInvariant();
            }
            else if (needToThrow)
                throw new MetaInstallerException(string.Format((CultureInfo.CurrentCulture), Obrotro.MetaInstaller.Properties.Resources.CmdLineExpectedArgument, arg), "CmdLineExpectedArgument");

            return arg;
        }

        /// <summary>
        /// Return the next argument
        /// </summary>
        /// <returns>The next argument, otherwise throws an exception</returns>
        protected string GetNextArgumentAsSwitch()
        {
            // Parse uses this strict reader, so any bare token where a switch is expected aborts
            // parsing with CmdLineExpectedArgument. An example is a second value after LOGPATH.
            return GetOption(args[index++], true);
        }

        /// <summary>
        /// Fetch the next switch argument
        /// </summary>
        /// <returns>The next switch argument, otwerwise an empty string</returns>
        protected string GetNextSwitchArgument()
        {
            // This is the lenient reader: it steps over non-switch tokens until it finds a switch.
            // It returns an empty string once the array is exhausted, and that matches no case
            // label.
            while (MoreArgumentsExist())
            {
                if (args[index].StartsWith("-", StringComparison.Ordinal) || args[index].StartsWith("/", StringComparison.Ordinal))
                {
                    return GetOption(args[index++], true);
                }
                index++;
            }
            return string.Empty;
        }

        /// <summary>
        /// Return the next argument
        /// </summary>
        /// <returns>The next string argument, otherwise throws an exception</returns>
        protected string GetNextArgumentAsString()
        {
            if (!MoreArgumentsExist())
            {
                // A switch that needs a value but comes last in the array ends here, for example
                // "/LOGPATH" with nothing after it.
                throw new MetaInstallerException(Resources.CmdLineNoValue, "CmdLineMissingValue");
            }

            // The value must not look like a switch, so a value that itself begins with '/' or '-'
            // is rejected as CmdLineExpectedValue.
            string nextArg = args[index++];
            if (nextArg.StartsWith("-", StringComparison.Ordinal) || nextArg.StartsWith("/", StringComparison.Ordinal))
            {
                throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Resources.CmdLineExpectedValue, nextArg), "CmdLineExpectedValue");
            }

            // Handled the incorrect encoding of backslash at end of directory paths by CLH.
            // e.g. "Program Files"\ would be treated as "Program Files" (escapes ")
            // The fix is to add a backslash and restore originally intended value.
            if (1 < nextArg.Length && nextArg[nextArg.Length - 1] == '\"')
            {
                // remove the close quote
                nextArg = nextArg.Substring(0, nextArg.Length - 1);
                // This restores a trailing backslash swallowed as an escaped quote. For example,
                // the token C:\Program Files" becomes C:\Program Files\. A token that is a lone
                // quote character is left alone by the length check.
                nextArg += @"\";
            }

            // If this is a paths with whitespaces , we should process up until we see the closing quote
            // We may need to process multiple arguments to achieve this.
            if (nextArg[0] == '\'')
            {
                // Only a leading single quote starts the joining below; double quotes are left to
                // the process command-line splitter.
                char closingChar = nextArg[0];

                // For example, tokens 'C:\My and Dir' join to 'C:\My Dir', then the outer quotes
                // are stripped. A lone ' token has length 1, so it always joins at least one more
                // token. Runs of spaces collapse to one, because tokens are rejoined with a single
                // space.
                while (nextArg.Length == 1 || nextArg[nextArg.Length - 1] != closingChar)
                {
                    if (!MoreArgumentsExist())
                    {
                        // An opening quote with no closing quote before the end of the array is
                        // reported as a missing value, not as a malformed one.
                        throw new MetaInstallerException(Resources.CmdLineNoValue, "CmdLineMissingValue");
                    }

                    nextArg += ' ' + args[index++];
                }
                // Remove the first and last chars
                nextArg = nextArg.Substring(1, nextArg.Length - 2);
            }

            // Every value read this way comes back upper-cased. Paths, log paths and post-install
            // task values are therefore stored in upper case.
            return (nextArg.ToUpper(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Add all selected groups to the collection.
        /// </summary>
        protected void GetNextArgumentAsComponentGroups()
        {
            if (!MoreArgumentsExist())
            {
                // The group list must follow COMPONENTS as one comma-separated token, for example
                // "/COMPONENTS A,B".
                throw new MetaInstallerException(Resources.CmdLineNoValue, "CmdLineMissingValue");
            }

            //argument may use seperator ","
            string[] groupArgs = args[index++].Split(',');

            // Remove all preselected components.
            InstallationEnvironment.UserPrefs.PreselectedComponents.Clear();

            // The preselection is cleared just above, before this loop. So a later COMPONENTS
            // replaces an earlier one, and it also drops groups that REMOVEALL had preselected. An
            // unknown or unsupported name midway through throws and leaves only the groups added
            // before it.
            foreach (var groupArg in groupArgs)
            {
                // Empty entries from input such as "A,,B" or a trailing comma are skipped, not
                // treated as unknown names.
                if (!string.IsNullOrEmpty(groupArg))
                {
                    string arg = groupArg;
                    // Any entry that contains VDAAGENT or VDASERVER, in any case and anywhere in
                    // the name, is looked up as the single VDA group.
                    if (arg.ToUpperInvariant().Contains("VDAAGENT") || arg.ToUpperInvariant().Contains("VDASERVER"))
                        arg = "VDA";

                    IInstallableComponentGroup group = GetComponentGroup(arg);
                    ValidateSupportForComponentGroup(group);
                    InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
                }
            }
        }

        private static void ValidateSupportForComponentGroup(IInstallableComponentGroup componentGroup)
        {
            // The name is known, but the group reports it cannot be installed here, so the whole
            // command line is rejected, not just this entry.
            if (!componentGroup.CanInstallOnThisMachine())
            {
                throw new MetaInstallerException(String.Format(CultureInfo.CurrentCulture, Resources.CmdLineUnsupportedComponent, componentGroup.CommandLineName), "CmdLineUnsupportedComponent");
            }
        }

        /// <summary>
        /// Gets the component group that matches the specified group argument.
        /// </summary>
        /// <param name="groupArg">The group arg.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "2008/04/08 From FxCop documentation, so ignored")]
        private IInstallableComponentGroup GetComponentGroup(string groupArg)
        {
            IInstallableComponentGroup group;
            // Upper-casing here matches the way the constructor stored the keys, so "vda" and
            // "VDA" find the same group.
            if (!argToGroupMap.TryGetValue(groupArg.ToUpper(CultureInfo.InvariantCulture), out group))
            {
                throw new MetaInstallerException(String.Format(CultureInfo.CurrentCulture, Resources.CmdLineUnrecognisedArgument, groupArg), "CmdLineUnknownArgument");
            }
            return group;
        }


        /// <summary>
        /// Add all specified components to the collection.
        /// </summary>
        protected void GetNextArgumentAsComponents(Collection<string> listCollection)
        {
            // This adds raw names with no lookup or validation against known groups.
            if (!MoreArgumentsExist())
            {
                throw new MetaInstallerException(Resources.CmdLineNoValue, "CmdLineMissingValue");
            }

            //argument may use seperator ","
            var componentArgs = args[index++].Split(new char[] { ',' });

            //Clear entries first...
            listCollection.Clear();

            // Unlike the group reader, empty entries are kept and case is unchanged, so "a,,B"
            // adds "a", "" and "B" after the list is cleared.
            foreach (var componentArg in componentArgs)
            {
                listCollection.Add(componentArg);
            }
        }

        /// <summary>
        /// This checks whether a value just read is really another option name. Values from
        /// GetNextArgumentAsString are already upper-case, so "/LOGPATH QUIET" stores "QUIET" as
        /// the log path, logs an error, and throws only if OptionThrows["LOGPATH"] is true.
        /// </summary>
        public void MissingParamTest(string option, string textToTest)
        {
            textToTest = GetOption(textToTest, false);

            //message to be displayed and traced.
            string message = String.Format(CultureInfo.CurrentCulture, Resources.MissingCLParameter, option, textToTest);

            // The lookup uses the value, while the throw decision below uses the option's own
            // entry.
            if (OptionThrows.ContainsKey(textToTest))
            {
                Log.TraceErr(message);

                // If we throw here, we'll go for help with last option. Basicalle CL is invalid
                if (OptionThrows[option]) // we need to check only option and not check value
                    throw new MetaInstallerException(message, "CmdLineExpectedValue");
            }

        }

        private void ShowHelp(string prefix, MessageBoxIcon icon)
        {
			string groupNames = string.Empty;
            // The splash screen is hidden before help is shown, so it cannot cover the help dialog
            // or console output.
            MetaInstallerApplication.HideSplashScreen();

            int i = 0;
			
            foreach (IInstallableComponentGroup group in argToGroupMap.Values)
            {
                // The pre-increment leaves the comma off the last name. For example, groups a and
                // b give "A,B".
                groupNames += group.CommandLineName.ToUpper(CultureInfo.InvariantCulture) + (++i == argToGroupMap.Count ? String.Empty : ",");
            }
            string helpText = GetCommandLineHelp(prefix, groupNames);

           
            // In quiet mode the help is written to the console. The RichTextBox turns the RTF help
            // text into plain text first, so an override's help text is expected to be RTF.
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
            {
                using (RichTextBox txt = new RichTextBox() { Rtf = helpText })
                {
                    // Regardless of everything we always show help. 
                    global::System.Console.WriteLine(String.Format(CultureInfo.InvariantCulture, "\n{0}\n{1}", prefix, txt.Text));
                }
            }
            else
            {
                // Otherwise a modal dialog shows the help and blocks until the user closes it.
                using (ShowHelp helpBox = new ShowHelp(helpText))
                {
					helpBox.ShowDialog(null);
                }
            }
        }

        #region CommandArguments

        /// <summary>
        /// All supported command line arguemnts
        /// </summary>
        private struct CommandArguments
        {
            /// <summary>
            /// These names are compared against GetOption output, so they must stay upper-case and
            /// prefix-free. They are constants so they can be used as case labels.
            /// </summary>
            public const string NoReboot = "NOREBOOT";
            public const string NoPrereqs = "NOPREREQS";
            public const string Quiet = "QUIET";
            /// <summary>
            /// PASSIVE sets the same quiet UI mode as QUIET in both PreParse and Parse.
            /// </summary>
            public const string Passive = "PASSIVE"; //alias for QUIET
            public const string LogPath = "LOGPATH";
            public const string VerboseLog = "VERBOSELOG";
            public const string Remove = "REMOVE";
            public const string RemoveAll = "REMOVEALL";
            public const string Components = "COMPONENTS";
			public const string InstallDir = "INSTALLDIR";
            public const string TempDir = "TEMPDIR";
            public const string AlternatePath = "ALTERNATEPATH";
            public const string NoResume = "NORESUME";
            public const string Help1 = "HELP";
            public const string Help2 = "?";
            public const string Help3 = "H";
            public const string NoSplashScreen = "NOSPLASHSCREEN";
            public const string Exclude = "EXCLUDE";
            public const string XenApp = "XENAPP";
            public const string RalveVan = "RALVEVAN";
            public const string RalveVanCloud = "RALVEVANCLOUD";
            public const string PostInstallTask = "POSTINSTALLTASK";
            public const string DisableOSCheck = "DISABLEOSCHECK";
            public const string SendExperienceMetrics = "SENDEXPERIENCEMETRICS";
            public const string DisableExperienceMetrics = "DISABLEEXPERIENCEMETRICS";
            public const string IgnoreHWCheckFailure = "IGNORE_HW_CHECK_FAILURE";
        }
        #endregion CommandArguments

        /// <summary>
        /// Check if the arguments are for XenApp/RalveVan
        /// </summary>
        public void ParseApplicationType()
        {
            // Any failure is swallowed, for example an unprefixed token later read strictly.
            // Switches other than the three types are ignored. If several type switches are given,
            // the last one wins.
            try
            {
                string arg = string.Empty;

                // The cursor is reset because any earlier pass leaves it at the end of the array.
                index = 0;

                while (MoreArgumentsExist())
                {
                    arg = GetNextSwitchArgument();

                    switch (arg)
                    {
                        case CommandArguments.XenApp:
                            MetaInstallerApplication.ApplicationType = MetaInstallerApplication.MetainstallerApplicationType.XenApp;
                            break;
                        case CommandArguments.RalveVan:
                            MetaInstallerApplication.ApplicationType = MetaInstallerApplication.MetainstallerApplicationType.RalveVan;
                            break;
                        case CommandArguments.RalveVanCloud:
                            MetaInstallerApplication.ApplicationType = MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud;
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void PreParse()
        {
            try
            {
                // This pass sets logging, UI mode and a few flags. It reads only LOGPATH's value,
                // and every other value token is skipped as a non-switch.
                index = 0;

                while (MoreArgumentsExist())
                {
                    string arg = GetNextSwitchArgument();

                    switch (arg)
                    {
                        case CommandArguments.LogPath:
                            // A bad LOGPATH value throws, and the catch below swallows it.
                            // Switches after it are then not pre-read in this pass.
                            InstallationEnvironment.UserPrefs.LogPath = GetNextArgumentAsString();
                            MissingParamTest(CommandArguments.LogPath, InstallationEnvironment.UserPrefs.LogPath);
                            break;
                        case CommandArguments.VerboseLog:
                            InstallationEnvironment.UserPrefs.VerboseLog = true;
                            break;
                        case CommandArguments.Quiet:
                            InstallationEnvironment.UserPrefs.UIMode = InstallUIMode.Quiet;
                            break;
                        case CommandArguments.Passive:
                            InstallationEnvironment.UserPrefs.UIMode = InstallUIMode.Quiet;
                            break;
                        case CommandArguments.NoReboot:
                            InstallationEnvironment.UserPrefs.NoReboot = true;
                            break;
                        case CommandArguments.DisableOSCheck:
                            InstallationEnvironment.UserPrefs.DisableOSCheck = true;
                            break;
                        case CommandArguments.IgnoreHWCheckFailure:
                            InstallationEnvironment.UserPrefs.IgnoreHWCheckFailure = true;
                            break;
                    }
                }
            }
            //not critical, so do not throw.
            catch
            {
            }
        }

        /// <summary>
        /// Sets the and verifies the options from the command line
        /// </summary>
        public void Parse(CustomArgumentParser parsingHandler)
        {
            // This single instance is a sentinel that marks the help switches. The catch compares
            // references, so help already shown is not shown again as an error.
            MetaInstallerException exitParsing = new MetaInstallerException();
            exitParsing.Data.Add("ShowHelp", true);
            try
            {
                index = 0;
                while (MoreArgumentsExist())
                {
                    // This strict reader means every token must be a switch or be consumed by the
                    // switch before it, or parsing fails.
                    string arg = GetNextArgumentAsSwitch();

                    switch (arg)
                    {
                        case CommandArguments.Remove:
                            InstallationEnvironment.InstallationMode = InstallMode.Remove;
                            break;
                        case CommandArguments.RemoveAll:
                            // Uninstall mode preselects every available group except plugin
                            // groups. A COMPONENTS switch that comes later clears this selection
                            // and replaces it.
                            InstallationEnvironment.InstallationMode = InstallMode.Uninstall;

                            //Previously components were left selected when performing REMOVEALL because App only allows modifying one component at a time.
                            //Since CLH allows multiple selections, we need to preselect components for uninstall

                            foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
                            {
                                // No need to pre select plugin component, the post install task select plugins anyway...
                                if (!(group is Vda.ComponentGroups.PluginComponentGroup))
                                    InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
                            }
                            break;
                        case CommandArguments.NoReboot:
                            InstallationEnvironment.UserPrefs.NoReboot = true;
                            break;
                        case CommandArguments.NoSplashScreen:
                            InstallationEnvironment.UserPrefs.NoSplashScreen = true;
                            break;
                        case CommandArguments.NoPrereqs:
                            InstallationEnvironment.UserPrefs.NoPrerequisites = true;
                            break;
                        case CommandArguments.Quiet:
                            InstallationEnvironment.UserPrefs.UIMode = InstallUIMode.Quiet;
                            break;
                        case CommandArguments.LogPath:
                            InstallationEnvironment.UserPrefs.LogPath = GetNextArgumentAsString();
                            MissingParamTest(CommandArguments.LogPath, InstallationEnvironment.UserPrefs.LogPath);
                            break;
                        case CommandArguments.PostInstallTask:
                            // Unlike LOGPATH, INSTALLDIR and TEMPDIR, this value is not checked
                            // against known option names.
                            InstallationEnvironment.UserPrefs.PostInstallTask = GetNextArgumentAsString();                            
                            break;
                        case CommandArguments.VerboseLog:
                            InstallationEnvironment.UserPrefs.VerboseLog = true;
                            break;
                        case CommandArguments.Passive:
                            InstallationEnvironment.UserPrefs.UIMode = InstallUIMode.Quiet;
                            break;
                        case CommandArguments.Components:
                            GetNextArgumentAsComponentGroups();
                            break;
                        case CommandArguments.Exclude:
                            GetNextArgumentAsComponents(InstallationEnvironment.UserPrefs.ExcludeComponentsList);
                            break;
                        case CommandArguments.InstallDir:
                            InstallationEnvironment.UserPrefs.InstallDirectory = GetNextArgumentAsString();
                            MissingParamTest(CommandArguments.InstallDir, InstallationEnvironment.UserPrefs.InstallDirectory);
                            try
                            {
                                // A path that fails validation is reported, then rethrown with the
                                // original exception attached as the inner exception.
                                CoreUtilities.ValidatePath(InstallationEnvironment.UserPrefs.InstallDirectory, true);
                            }
                            catch (Exception e)
                            {
                                CoreUtilities.ReportInfo(Resources.InvalidInstallDir);
                                throw new MetaInstallerException(Resources.InvalidInstallDir, e) { Descriptor = "InvalidInstallDir" };
                            }

                            // Ensure install directory is not USERPROFILE.
                            if (CoreUtilities.SpecialDirectoryCheck(InstallationEnvironment.UserPrefs.InstallDirectory, Environment.GetEnvironmentVariable("UserProfile")))
                            {
                                CoreUtilities.ReportError(Resources.ValidateInstallPathUSERPROFILE);
                                throw new MetaInstallerException(Resources.ValidateInstallPathUSERPROFILE, "InvalidInstallDir");
                            }
                            break;
                        case CommandArguments.TempDir:
                            InstallationEnvironment.UserPrefs.WorkingDirectory = GetNextArgumentAsString();
                            MissingParamTest(CommandArguments.TempDir, InstallationEnvironment.UserPrefs.WorkingDirectory);
                            break;
                        case CommandArguments.Help1:
                            ShowHelp(string.Empty, MessageBoxIcon.Asterisk);
                            // Any help switch stops parsing at once, so switches after it are
                            // never applied. The sentinel is rethrown to the caller.
                            throw exitParsing;
                        case CommandArguments.Help2:
                            ShowHelp(string.Empty, MessageBoxIcon.Asterisk);
                            throw exitParsing;
                        case CommandArguments.Help3:
                            ShowHelp(string.Empty, MessageBoxIcon.Asterisk);
                            throw exitParsing;
                        case CommandArguments.AlternatePath:
                            // The value is trimmed and checked, then read as an XML file of
                            // alternate paths. Entries are appended, so repeating ALTERNATEPATH
                            // adds to the list.
                            string path = CoreUtilities.ParseString(GetNextArgumentAsString(), ParseAction.Trim, null);
                            MissingParamTest(CommandArguments.AlternatePath, path);
                            foreach (ComponentAlternatePath altp in ComponentAlternatePath.ParseXmlFile(path))
                            {
                                InstallationEnvironment.UserPrefs.ComponentAlternatePaths.Add(altp);
                            }
                            break;
                        case CommandArguments.NoResume:
                            InstallationEnvironment.UserPrefs.NoResume = true;
                            break;
                        case CommandArguments.DisableOSCheck:
                            InstallationEnvironment.UserPrefs.DisableOSCheck = true;
                            break;
                        case CommandArguments.IgnoreHWCheckFailure:
                            InstallationEnvironment.UserPrefs.IgnoreHWCheckFailure = true;
                            break;
                        case CommandArguments.SendExperienceMetrics:
                            InstallationEnvironment.UserPrefs.SendExperienceMetrics = true;
                            break;
                        case CommandArguments.DisableExperienceMetrics:
                            // SENDEXPERIENCEMETRICS and DISABLEEXPERIENCEMETRICS write the same
                            // flag, so whichever appears last wins.
                            InstallationEnvironment.UserPrefs.SendExperienceMetrics = false;
                            break;
                        default:
                            // An unknown switch goes to the caller's handler, which decides
                            // whether it is valid. Without a handler it ends parsing as
                            // unrecognised.
                            if (parsingHandler != null)
                            {
                                parsingHandler(arg);
                            }
                            else
                            {
                                throw new MetaInstallerException(String.Format(CultureInfo.CurrentCulture, Resources.CmdLineUnrecognisedArgument, arg), "CmdLineUnknownArgument");
                            }
                            break;

                        #region XenApp,RalveVan

                        // The application-type switches are handled in ParseApplicationType. Here
                        // they are only accepted, so that they do not reach the default branch.
                        case CommandArguments.XenApp:
                            break;

                        case CommandArguments.RalveVan:
                            break;

                        case CommandArguments.RalveVanCloud:
                            break;

                        #endregion
                    }
                }
            }
            catch (MetaInstallerException e)
            {
                // Genuine errors show help with the error message as a prefix. The sentinel from a
                // help switch skips this, because help was already displayed.
                if (e != exitParsing)
                {
                    ShowHelp(e.Message + "\n\n", MessageBoxIcon.Hand);
                }
                // The exception is always rethrown, including the sentinel that carries the
                // ShowHelp data entry, so the caller can tell help exits from errors.
                throw;
            }
        }

    }
}
