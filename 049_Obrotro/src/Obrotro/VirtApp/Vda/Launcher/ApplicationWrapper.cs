using System;
using System.Globalization;
using System.Management.Automation.Runspaces;
using System.Security;
using Obrotro.VirtApp.Vda.Common;
using Microsoft.Win32;
using System.IO;

namespace Obrotro.VirtApp.Vda.Launcher
{
    /// <summary>
    /// AppLauncher Class to launch the application
    /// </summary>
    public class ApplicationWrapper : PowerShellRunner
    {

        /*
         * if the app was launched in single admin mode then the application object
         * will be set when the single admin application details are fetched
         */
        private AppVApplication _application;
        /// <summary>
        /// The helper object to get the running configuration
        /// </summary>
        private readonly PowershellHelper _powershellHelper;

        /// <summary>
        /// Fixed at construction. It decides whether the single admin members below return data or
        /// stay empty.
        /// </summary>
        private readonly LaunchingMode _launchingMode;

        private string _installRoot;
        private string _applicationStartDetails;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationWrapper" /> class.
        /// </summary>
        /// <param name="runScript">The run script.</param>
        public ApplicationWrapper(RunScript runScript, LaunchingMode launchingMode)
            : base(runScript)
        {
            _launchingMode = launchingMode;
            _powershellHelper = new PowershellHelper(RunScript);
        }

        #region SingleAdminProperties

        public String ApplicationStartDetail
        {
            get
            {
                // In DualAdmin mode this always reads as empty, whatever was stored.
                return _launchingMode == LaunchingMode.DualAdmin ? "" : _applicationStartDetails;
            }
            private set
            {
                // Stores a value only outside DualAdmin mode. In DualAdmin the existing field is
                // kept and the value is discarded.
                _applicationStartDetails = _launchingMode == LaunchingMode.DualAdmin ? _applicationStartDetails : value;
            }
        }

        /// <summary>
        /// source path for the package
        /// </summary>
        public string SourcePath { get; set; }

        /// <summary>
        /// Identifier given to the application
        /// </summary>
        public string Identifier { get; set; }


        /// <summary>
        /// The application is launched in a isolation group mode
        /// </summary>
        public bool InIsolationGroup { get; set; } = false;

        /// <summary>
        /// The PackageGuid is used as a globally unique identifier (GUID) that is used to identify a package.
        /// </summary>
        public string PackageGuid { get; set; }

        public string ApplicationId { get; set; }

        public String VersionGuid { get; set; }
        public String ApplicationName { get; set; }
        public Boolean IsInTarget { get; set; }
        public String FullExecutablePath { get; set; }
        public String WorkingDirectory { get; set; }
        public String CmdLineParameters { get; set; }
        public String RelativeExecutablePath { get; set; }

        /// <summary>
        /// The install root retrived from AppV
        /// </summary>
        public string InstallRoot
        {
            get
            {
                // Resolved lazily and cached. An empty result is looked up again on the next read.
                if (string.IsNullOrEmpty(_installRoot))
                {
                    _installRoot = _powershellHelper.GetAppVConfigurationSetting("PackageInstallationRoot");
                    // The App-V setting may hold variables such as %ProgramData%. They are
                    // expanded so the root can be used as a path directly.
                    _installRoot = Environment.ExpandEnvironmentVariables(_installRoot);
                }
                return _installRoot;
            }
        }

        /// <summary>
        /// if the launch type is single admin, the details of the application are fetched from the AppLibrary policy in the registry
        /// </summary>
        public AppVApplication SingleAdminApplication
        {
            get
            {
                // Returns null rather than throwing, so callers must handle null in DualAdmin
                // mode, with no identifier, or with start details already present.
                if (_launchingMode == LaunchingMode.DualAdmin)
                {
                    Logger.LogMessage("Could not get single admin application information when launching in dual admin mode");
                    return null;
                }
                if (string.IsNullOrEmpty(Identifier))
                {
                    Logger.LogMessage("Could not get single admin application information as no Identfier for application found");
                    return null;
                }
                // Cached after the first lookup. Later changes to Identifier do not refresh it.
                if (_application != null)
                {
                    return _application;
                }
                if (!string.IsNullOrEmpty(ApplicationStartDetail))
                {
                    Logger.LogMessage("Could not get single admin application information as no asd found");
                    return null;
                }
                //get the package information using policy
                string[] item = GetAppVLibraryPolicyForIdentifier(Identifier);
                // Populates the wrapper's own properties from the policy entry, so reading this
                // property has side effects on PackageGuid, VersionGuid and the others.
                _application = SingleAdminHelper.MakeAppVApplication(item);
                PackageGuid = _application.PackageGuid;
                VersionGuid = _application.VersionGuid;
                ApplicationName = _application.ApplicationName;
                ApplicationStartDetail = _application.ApplicationStartDetail;
                SourcePath = _application.SourcePath;
                return _application;
            }
        }

        private static string[] GetAppVLibraryPolicyForIdentifier(string strIdentifier)
        {
            string[] strItem = null;
            try
            {
                // The value is read as a multi-string. Each entry is a ';'-separated record whose
                // first field identifies the application.
                string[] values = (string[])Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Obrotro\AppLibrary", "ApplicationStartDetails", null);
                foreach (string strString in values)
                {
                    string[] StringValues = strString.Split(new string[] { ";" }, StringSplitOptions.None);
                    if (StringValues.Length > 0)
                    {
                        // This is a case-insensitive prefix match and the first hit wins. For
                        // example, identifier "App" matches an entry starting "App12;..." if it
                        // comes first.
                        if (StringValues[0].StartsWith(strIdentifier, true,
                            System.Globalization.CultureInfo.CurrentCulture))
                        {
                            strItem = StringValues;
                            break;
                        }
                    }
                }
            }
            catch (SecurityException nfe)
            {
                // Registry failures are rewrapped as ParameterParsingException, so callers need to
                // handle only one type. The original is kept as the inner exception.
                throw new ParameterParsingException(
                    @"The user does not have the permissions required to read from the registry key.", nfe);
            }
            catch (System.IO.IOException ie)
            {
                throw new ParameterParsingException(
                    @"The RegistryKey that contains the specified value has been marked for deletion.", ie);
            }
            catch (System.ArgumentOutOfRangeException oe)
            {
                throw new ParameterParsingException("Invalid AppV policy entry.", oe);
            }
            catch (System.ArgumentException ae)
            {
                throw new ParameterParsingException(string.Format(CultureInfo.CurrentCulture, "{0} does not begin with a valid registry root", "AppLibraryAppLibrary"), ae);
            }
            // Null when no entry matches.
            return strItem;
        }
        #endregion

        public override string ToString()
        {
            return $"Application(" +
                $"Name={ApplicationName ?? ""}, " +
                $"Identifier={Identifier ?? ""}, " +
                $"PackageGuid={PackageGuid ?? ""}, " +
                $"VersionGuid={VersionGuid ?? ""}, " +
                $"ApplicationId={ApplicationId ?? ""}, " +
                $"ExePath={FullExecutablePath ?? ""})";
        }

    }
}
/*********************** End of File ************************/
