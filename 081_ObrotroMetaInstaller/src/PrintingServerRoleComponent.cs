using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Windows 2012 and above adds printer services through an optional feature / role instead of baking it into the
    /// base OS 
    /// </summary>
    class PrintingServerRoleComponent : InstallableComponent
    {
        /// <summary>
        ///  DISM is preferred method for enabling printer service - makes roundtrip out to WSUS and is fast
        /// </summary>
        private const string Dism = "dism";
        /// <summary>
        /// ServerManager is fallback method for enabling printer services - uses a cached image of the Windows content
        /// and depends on getting access to the original media
        /// </summary>
        private const string ServerManager = "servermanagercmd";

        /// <summary>
        /// DISM product name based on Windows version
        /// </summary>
        private List<string> requiredDismFeatures;

        /// <summary>
        /// Cached state of whether printer services are installed
        /// </summary>
        private static bool? printingServicesInstalled;

        /// <summary>
        /// Construct the printer component on derived InstallationManager. 
        /// </summary>
        /// <param name="manager"></param>
        public PrintingServerRoleComponent(InstallationManager manager) : base(manager) { ;  }

        /// <summary>
        /// See base class
        /// </summary>
        public override string Name
        {
            get { return Resources.ComponentPrintingServerRole; }
        }

        /// <summary>
        /// is prereq?
        /// </summary>
        public override bool IsPrerequisite
        {
            get { return true; }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override double InstallCost
        {
            get
            {
                return 8.6423;
            }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override double ConfigureCost
        {
            get { return 0; }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override double UninstallCost 
        {
            get { return 0; }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override bool AlreadyInstalled 
        {
            // Both properties share one check, so "a version" and "already installed" mean the
            // same thing for this role.
            get { return AVersionIsInstalled; }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get
            {
                // The detection path must match the one Install picks, since each fills a
                // different cache.
                if (CoreUtilities.IsDismAvailable())
                {
                    return IsPrintingServicesRoleInstalledDism();
                }
                else
                {
                    return IsPrintingServicesRoleInstalledNoDism();
                }
            }
        }

        /// <summary>
        /// nothing to initialize
        /// </summary>
        protected override void InitializeDependencies()
        {
            // The role has no dependencies on other components.
            ;
        }

        /// <summary>
        /// So far OSs that support printing services don't support removing the feature, so only facilitate install
        /// </summary>
        /// <param name="context"></param>
        public override void Remove(InstallationContext context)
        {
            // Removal does nothing; the role is left enabled on uninstall.
            ;
        }

        /// <summary>
        /// install the component. support both DISM and fallback servermanagercmd methods
        /// </summary>
        /// <param name="context"></param>
        public override void Install(InstallationContext context)
        {
            // wrap whole process in telemetry package
            var pkgEvent = Session.Controller.NewPkgEvent(stage: "PRQcomFe", action: "enable", package: GetType().Name);
            try
            {
                var result = 0;
                // dism-preferred system
                if (CoreUtilities.IsDismAvailable())
                {
                    result = InstallPrintingServicesRoleDism(context);
                }
                // fallback: must use servermanagercmd
                else
                {
                    result = InstallPrintingServicesRoleNoDism(context);
                }
                // The event is closed once on each path; the catch closes it with the exception's
                // hash code and rethrows, so it is never left open.
                Session.Controller.ClosePkgEvent(pkgEvent, returnCode: result);
            }
            catch (Exception ex)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, returnCode: ex.GetHashCode(), statusText: "exception:" + ex.Message);
                throw;
            }
            // Clears both caches so the next AVersionIsInstalled call queries the system again
            // instead of returning the pre-install answer. Only reached when no exception was
            // thrown.
            ResetAVersionIsInstalled();
        }

        /// <summary>
        /// See base class
        /// </summary>
        /// <returns></returns>
        public override bool CanInstallOnThisMachine()
        {
            var os = InstallationEnvironment.OSVersion;
            switch (os)
            {
                case OS.WindowsServer2012R2:
                case OS.WindowsServer2016:
                case OS.WindowsServer2019:
                case OS.WindowsServer2022:
                    return true;
                
                default:
                    return false;
            }
        }

        /// <summary>
        /// Use DISM to determine if the required packages are already installed. Note that prev-release packages will return false
        /// for those features already installed in the current release. 
        /// </summary>
        /// <returns></returns>
        private bool IsPrintingServicesRoleInstalledDism()
        {
            // The list is built and reduced once; DetectInstalledFeatures is expected to remove
            // the features already present, so an empty list means everything is installed.
            // Install reuses the same list, so this must run before
            // InstallPrintingServicesRoleDism or requiredDismFeatures is null.
            if (requiredDismFeatures == null)
            {
                requiredDismFeatures = new List<string>();
                var os = InstallationEnvironment.OSVersion;
                // On 2016 and later the foundation features are checked too; earlier versions
                // check only the role.
                if (os >= OS.WindowsServer2016)
                {
                    requiredDismFeatures.Add("Printing-Server-Foundation-Features");
                }
                requiredDismFeatures.Add("Printing-Server-Role");
                CoreUtilities.DetectInstalledFeatures(requiredDismFeatures);
            }
            return (requiredDismFeatures.Count == 0);
        }

        /// <summary>
        /// Use servermanagercmd to determine if the Print Services role is already installed
        /// </summary>
        /// <returns></returns>
        private static bool IsPrintingServicesRoleInstalledNoDism()
        {
            // The cache is static, so the answer is shared by all instances until
            // ResetAVersionIsInstalled clears it.
            if (printingServicesInstalled != null)
            {
                return printingServicesInstalled.Value;
            }

            // Starts as false, so a failed query, a missing node or an exception all report the
            // role as not installed.
            printingServicesInstalled = false;
            try
            {
                var resultFile = Path.Combine(Log.DefaultLogPath, "PrintServerQuery.xml");
                // ServerManagerCmd {-install | -query} Feature [-resultPath result_path]
                var rval = CoreUtilities.RunProcessSync(
                    ServerManager,
                    "-query \"" + resultFile + "\"");
                // successful call!
                if (rval == 0)
                {
                    var doc = new XmlDocument();
                    // No resolver, so loading the result file never fetches external DTDs or
                    // entities.
                    doc.XmlResolver = null;
                    doc.Load(resultFile);
                    var node = doc.DocumentElement;
                    var nsmgr = new XmlNamespaceManager(doc.NameTable);
                    // The query output uses a default namespace, so XPath needs a prefix bound to
                    // the root's namespace to match RoleService elements.
                    nsmgr.AddNamespace("b", node.NamespaceURI);
                    var printerServiceNode = node.SelectSingleNode("//b:RoleService[@DisplayName='Print Server']", nsmgr);
                    if (printerServiceNode != null)
                    {
                        // A RoleService node without an Installed attribute throws here, which the
                        // catch below turns into false.
                        printingServicesInstalled = ("true" == printerServiceNode.Attributes["Installed"].Value);
                    }
                    else
                    {
                        Log.TraceErr("Could not locate Printer Server node in servermgrcmd query result");
                    }
                }
            }
            // we can't break down the xml very well, so any fatal error is exception throwable
            catch (Exception ex)
            {
                Log.TraceErr("Error {0} while parsing ServerManagerCmd output looking for printer services", ex.Message);
                printingServicesInstalled = false;
            }
            return printingServicesInstalled.Value;
        }

        private void ResetAVersionIsInstalled()
        {
            printingServicesInstalled = null;
            requiredDismFeatures = null;
        }

        private int InstallPrintingServicesRoleDism(InstallationContext context)
        {
            var dismResultFile = Path.Combine(Log.DefaultLogPath, "PrintingServicesRole_Install.txt");
            // Builds one DISM call that enables every feature still missing, e.g. "...
            // /enable-feature /featurename:Printing-Server-Role". If the list is empty, DISM gets
            // no feature name.
            var parameterList = requiredDismFeatures.Aggregate(
                 @"/quiet /norestart /english /online /enable-feature",
                (current, featureName) => current + " /featurename:" + featureName);
            parameterList += " /logpath:\"" + dismResultFile + "\"";
            var rval = CoreUtilities.RunProcessSync(Dism, parameterList);
            // 3010 is the Windows "success, reboot required" code; it is recorded as an immediate
            // reboot and treated as success.
            if (Constants.SUCCESS_REBOOT_REQUIRED == rval)
            {
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                rval = 0;
            }
            if (rval != 0)
            {
                throw new MetaInstallerException(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Resources.ComponentInstallFailed,
                        Dism,
                        rval
                        ),
                    Dism,
                    parameterList,
                    rval,
                    "Install");
            }
            return rval;
        }

        private int InstallPrintingServicesRoleNoDism(InstallationContext context)
        {
            var serverManagerResultFile = Path.Combine(Log.DefaultLogPath, "PrintingServicesRole_Install.xml");
            // ServerManagerCmd {-install | -query} Feature [-resultPath result_path]
            var parameterList = "-install Print-Server -resultPath \"" + serverManagerResultFile + "\"";
            var rval = CoreUtilities.RunProcessSync(ServerManager, parameterList); 
            // special case: the feature is already installed
            if (1003 == rval)
            {
                return rval;
            }
            // Here the reboot case is 1641 instead of DISM's 3010.
            if ((int)ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED == rval)
            {
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                rval = 0;
            }
            if (rval != 0)
            {
                throw new MetaInstallerException(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Resources.ComponentInstallFailed,
                        ServerManager,
                        rval
                        ),
                    ServerManager,
                    parameterList,
                    rval,
                    "Install");
            }
            return rval;
        }
    }
}
