using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Represents the Microsoft Message Queueing redistributable
    /// </summary>
    public sealed class MsmqComponent : InstallableComponent
    {
        #region Members

        /// <summary>
        /// Null means detection has not run yet. After detection it holds only the features that
        /// are still missing.
        /// </summary>
        private List<string> missingMsmqFeatures;
        #endregion

        #region Properties

        public override string Name
        {
            get { return Properties.Resources.ComponentMsmq; }
        }

        /// <summary>
        /// Overridden because this a pre-requiste
        /// </summary>
        public override bool IsPrerequisite
        {
            get { return true; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to install an instance of this component
        /// </summary>
        public override double InstallCost
        {
            get { return 20.5648d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to configure an instance of this component
        /// </summary>
        public override double ConfigureCost
        {
            get { return 0d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to uninstall an instance of this component
        /// </summary>
        public override double UninstallCost
        {
            get { return 0d; }
        }

        /// <summary>
        /// Is the software installed - even if this version isn't?
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get { return AlreadyInstalled; }
        }

        public override bool AlreadyInstalled
        {
            get { return IsMsmqInstalled(); }
        }

        #endregion

        #region ctor
        public MsmqComponent(InstallationManager manager): base(manager) {}
        #endregion

        #region IInstallableComponent Implementation

        public override void Install(InstallationContext context)
        {
            var pkgEvent = Session.Controller.NewPkgEvent("PRQcomFe", "enable", GetType().Name);

            // Without DISM nothing can be enabled, so the install throws DismNotFound.
            if (CoreUtilities.IsDismAvailable())
            {
                var logPath = Path.Combine(Log.DefaultLogPath, "MSMQ_Install.txt");
                // Features come from the detection list built earlier by AlreadyInstalled; if the
                // list is null the foreach throws.
                var cmdLine =
                    "/quiet /norestart /english /online /enable-feature";

                // Missing features have been detected, install missing features.
                foreach (var missingFeature in missingMsmqFeatures)
                {
                    // Add in missing feature
                    cmdLine += " /featurename:" + missingFeature;
                }

                // Note that Client/Server OS names are different, as well as their feature names,
                // but only the server OSes we support use the option below either, so we're good.
                if (InstallationEnvironment.OSVersion > OS.WindowsVista)
                {
                    // /All also enables the parent features each named feature needs.
                    cmdLine += " /All";
                }

                cmdLine += " /logpath:\"" + logPath + "\"";

                int result;

                try
                {
                    result = CoreUtilities.RunProcessSync("dism", cmdLine, waitForNoOutput: true);

                    // A zero exit is still checked: clearing the list forces detection again, and
                    // features still missing turn the result into 1603.
                    if (result == 0)
                    {
                        // Assume everything goes well.
                        missingMsmqFeatures = null;
                        if (!AlreadyInstalled)
                        {
                            result = 1603;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Failed to start process {0}", ex.Message);
                    Session.Controller.ClosePkgEvent(pkgEvent, "failed dism", false);
                    throw;
                }

                // A reboot is recorded and the install goes on without failing.
                if (Constants.SUCCESS_REBOOT_REQUIRED == result)
                {
                    // ignore if we had pending reboot to install MSMQ and continue with out core install 
                    context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                    result = 0;
                }

                if (result != 0)
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, result, "failed");
                    throw new MetaInstallerException(
                        string.Format(CultureInfo.CurrentCulture,
                            Properties.Resources.ComponentInstallFailed, "dism", result),
                        "dism", cmdLine, result, "Install");
                }

                // The event is closed before the log files are deleted, so a failed delete never
                // changes the reported result.
                Session.Controller.ClosePkgEvent(pkgEvent, result);

                // Prevent installer from displaying the 1603 OK dialog box from dism:
                var dpxFile = string.Empty;
                // Delete failures are only logged; the name of the file being deleted is kept in
                // dpxFile so the message names the right one.
                try
                {
                    dpxFile = logPath;
                    File.Delete(dpxFile);
                    dpxFile = logPath + ".dpx";
                    File.Delete(dpxFile);
                    dpxFile = logPath + ".perf";
                    File.Delete(dpxFile);
                }
                catch (IOException ex)
                {
                    Log.TraceErr("Couldn't delete file '{0}'. {1}", dpxFile, ex.Message);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.TraceErr("Couldn't delete file '{0}'. {1}", dpxFile, ex.Message);
                }
            }
            else
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "failed DismNotFound" , false);
                throw new MetaInstallerException(
                    Properties.Resources.DismNotFound, this, "DismNotFound");
            }
        }

        public override void Remove(InstallationContext context)
        {
            // Since it is a pre-requisite no uninstall task needs to be done here
        }

        protected override void InitializeDependencies()
        {
            // Since it is a pre-requisite no dependency is needed to be added here
        }
        #endregion

        #region MSMQ detection methods

        private bool IsMsmqInstalledDism()
        {
            // The list is built and checked once, then reused until Install clears it.
            if (missingMsmqFeatures == null)
            {
                missingMsmqFeatures = new List<string> { "MSMQ-HTTP" };

                // Vista and earlier also need the IIS features and MSMQ-Server named one by one.
                if (InstallationEnvironment.OSVersion <= OS.WindowsVista)
                {
                    // Add IIS dependencies.
                    missingMsmqFeatures.Add("IIS-WebServerRole");
                    missingMsmqFeatures.Add("IIS-WebServer");
                    missingMsmqFeatures.Add("IIS-ApplicationDevelopment");
                    missingMsmqFeatures.Add("IIS-ISAPIExtensions");
                    missingMsmqFeatures.Add("IIS-NetFxExtensibility");
                    missingMsmqFeatures.Add("IIS-CommonHttpFeatures");
                    missingMsmqFeatures.Add("IIS-DefaultDocument");
                    missingMsmqFeatures.Add("IIS-DirectoryBrowsing");
                    missingMsmqFeatures.Add("IIS-HttpErrors");
                    missingMsmqFeatures.Add("IIS-HttpRedirect");
                    missingMsmqFeatures.Add("IIS-StaticContent");
                    missingMsmqFeatures.Add("IIS-HealthAndDiagnostics");
                    missingMsmqFeatures.Add("IIS-HttpLogging");
                    missingMsmqFeatures.Add("IIS-HttpTracing");
                    missingMsmqFeatures.Add("IIS-LoggingLibraries");
                    missingMsmqFeatures.Add("IIS-RequestMonitor");
                    missingMsmqFeatures.Add("IIS-Performance");
                    missingMsmqFeatures.Add("IIS-HttpCompressionStatic");
                    missingMsmqFeatures.Add("IIS-WebServerManagementTools");
                    missingMsmqFeatures.Add("IIS-IIS6ManagementCompatibility");
                    missingMsmqFeatures.Add("IIS-Metabase");
                    missingMsmqFeatures.Add("IIS-ManagementConsole");
                    missingMsmqFeatures.Add("IIS-Security");
                    missingMsmqFeatures.Add("IIS-RequestFiltering");

                    // Add on MSMQ-Server explicitly for Xenapp 6.0/Windows 2008 and earlier.
                    missingMsmqFeatures.Add("MSMQ-Server");
                }

                if (InstallationEnvironment.OSVersion == OS.Windows7)
                {
                    // Add on MSMQ-Container explicitly for Win 7.
                    missingMsmqFeatures.Add("MSMQ-Container");
                }

                // The call is expected to drop features that are already present from the list, so
                // an empty list means everything is there.
                CoreUtilities.DetectInstalledFeatures(missingMsmqFeatures);
            }

            return missingMsmqFeatures.Count == 0;
        }

        private bool IsMsmqInstalled()
        {
            bool isInstalled;
            try
            {
                // With no DISM the component always reports not installed, and Install then fails
                // with DismNotFound.
                if (CoreUtilities.IsDismAvailable())
                {
                    isInstalled = IsMsmqInstalledDism();
                }
                else
                    isInstalled = false;
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error checking MSMQ install status. Ex: {0}", ex.Message);
                throw;
            }
            return isInstalled;
        }

        #endregion
    }
}
