/*
 * Describes the session recording administration MSI. It is a single x64 package used for both
 * architectures and found under the layout root. Its dependencies are .NET 4.7.1, IIS and MSMQ.
 * Before the base parameters are added, it turns user preferences into MSI properties: an ADDLOCAL
 * feature list, optional database settings, and two logging flags that are always appended.
 * Installation is allowed only on a server OS that also passes the base checks.
 */
using System.Collections.Generic;
using System.IO;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.SRComponents.Components
{
    public sealed class SRServerComponent : MsiComponent
    {
        protected override string UpgradeCode64
        {
            get { return @"{993DEC2E-F8EA-46C8-BF98-2857D83F3415}"; }
        }

        protected override string UpgradeCode32
        {
            get { return UpgradeCode64; }
        }

        protected override string MsiPath64
        {
            get { return @"x64\Session Recording\SessionRecordingAdministrationX64.msi"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        protected override string MsiPath
        {
            // Joins the layout root with the x64 relative path, which already includes the x64
            // folder.
            get { return Path.Combine(InstallationEnvironment.LayoutRoot, MsiPath64); }
        }

        public override string Name
        {
            get { return Resources.ComponentSRServer; }
        }

        public override double InstallCost
        {
            get { return 46.0238; }
        }

        public override double ConfigureCost
        {
            get { return 0.003; }
        }

        public override double UninstallCost
        {
            get { return 17.4984; }
        }

        public SRServerComponent(InstallationManager manager)
            : base(manager)
        { }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof(IisComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(MsmqComponent)));
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // Features are collected in a fixed order: policy console, server, logging, database.
            var features = new List<string>();
            if (InstallationEnvironment.UserPrefs.InstallSRPolicyConsole)
            {
                features.Add("PolicyConsole");
            }

            if (InstallationEnvironment.UserPrefs.InstallSRServer)
            {
                features.Add("SsRecServer");

                // Logging is nested under the server choice. InstallSRLogging has no effect unless
                // InstallSRServer is also true.
                if (InstallationEnvironment.UserPrefs.InstallSRLogging)
                {
                    features.Add("SsRecLogging");
                }
            }

            if (InstallationEnvironment.UserPrefs.InstallSRDatabase)
            {
                features.Add("StorageDatabase");
            }

            // For example, policy console plus server with logging and no database gives
            // "PolicyConsole,SsRecServer,SsRecLogging". If nothing is selected the joined string
            // is empty and ADDLOCAL is not appended.
            string args = string.Join(",", features.ToArray());
            if (!string.IsNullOrEmpty(args))
            {
                msiParams.Append("ADDLOCAL", args);
            }

            // Each of the following database properties is appended only when its preference is
            // non-empty, so any of them may be missing.
            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRDatabaseInstanceName))
            {
                msiParams.Append("DATABASEINSTANCE", InstallationEnvironment.UserPrefs.SRDatabaseInstanceName);
            }

            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRDatabaseName))
            {
                msiParams.Append("DATABASENAME", InstallationEnvironment.UserPrefs.SRDatabaseName);
            }

            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRServerName))
            {
                // DATABASEUSER takes its value from the SRServerName preference.
                msiParams.Append("DATABASEUSER", InstallationEnvironment.UserPrefs.SRServerName);
            }

            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRDatabaseFailoverPartner))
            {
                msiParams.Append("FAILOVERPARTNER", InstallationEnvironment.UserPrefs.SRDatabaseFailoverPartner);
            }

            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRLoggingDatabaseName))
            {
                msiParams.Append("LOGGINGDATABASENAME", InstallationEnvironment.UserPrefs.SRLoggingDatabaseName);
            }

            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRLoggingDatabaseFailoverPartner))
            {
                msiParams.Append("LOGGINGFAILOVERPARTNER", InstallationEnvironment.UserPrefs.SRLoggingDatabaseFailoverPartner);
            }

            // Forced logging gives "1" only when general logging is also enabled. For example,
            // EnableSRLogging false with EnableForcedSRLogging true gives an empty value for both
            // flags.
            string enableSrLogging = InstallationEnvironment.UserPrefs.EnableSRLogging ? "1" : string.Empty;
            string enableForcedSrLogging = ((InstallationEnvironment.UserPrefs.EnableSRLogging) && (InstallationEnvironment.UserPrefs.EnableForcedSRLogging)) ? "1" : string.Empty;

            // Unlike the properties above, these two are appended on every call, even when their
            // value is an empty string.
            msiParams.Append("ENABLELOGGINGSERVICE", enableSrLogging);
            msiParams.Append("ENABLEMANDATORYBLOCKING", enableForcedSrLogging);

            base.CalculateMsiParameters(msiParams);
        }

        public override bool CanInstallOnThisMachine()
        {
            // CoreUtilities.IsServerOS is checked first, so the base checks run only on a server
            // OS.
            return (CoreUtilities.IsServerOS && base.CanInstallOnThisMachine());
        }
    }
}
