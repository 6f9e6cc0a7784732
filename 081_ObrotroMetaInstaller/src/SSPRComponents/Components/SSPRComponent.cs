/*
 * Describes the self-service password reset MSI, which exists only as an x86 package, so the
 * 64-bit upgrade code and path are empty strings. It depends on .NET 4.7.1 and IIS. When
 * configuring during an upgrade, it runs the configuration tool with /VERIFYSMB and maps the exit
 * code to a log entry or a warning before the base configuration. It also reports two console
 * DLLs, found under the install directory read from the registry, for checking that the component
 * is not in use.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Server.Components;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Obrotro.MetaInstaller.SSPRComponents.Components
{
    public sealed class SSPRComponent : ServerMsiComponent
    {
        private const string SSPRInstallRegKey = @"SOFTWARE\Obrotro\Obrotro Self Service Password Reset";
        private const string InstallDirKeyName = @"InstallDir";

        protected override string UpgradeCode64
        {
            get { return String.Empty; }
        }

        protected override string UpgradeCode32
        {
            get { return @"{0EBEDCE3-DE2C-4F42-AD71-CC57817F745C}"; }
        }

        protected override string MsiPath32
        {
            get { return @"x86\Self Service Password Reset\ObrotroSelfServicePasswordReset.msi"; }
        }

        protected override string MsiPath64
        {
            get { return String.Empty; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentSSPR; }
        }

        public override double InstallCost
        {
            get { return 7; }
        }

        public override double ConfigureCost
        {
            get { return 7; }
        }

        public override double UninstallCost
        {
            get { return 7; }
        }

        public SSPRComponent(InstallationManager manager)
            : base(manager)
        {

        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof(IisComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            return @"MetaFrame Password Manager\ConfigToolPath";
        }

        public override void Configure(InstallationContext context)
        {
            string configToolPath = GetConfigToolPath("CONFIGTOOL");

            if (PerformingUpgrade)
            {
                Log.TraceMsg("Upgrade Self-Service Password Reset and try to verify security of central store.");
                const string arguments = "/VERIFYSMB";
                // RunProcessSync waits for the tool to exit, so the return code is available for
                // the switch below.
                int returnCode = CoreUtilities.RunProcessSync(configToolPath, arguments, true, null, ProcessWindowStyle.Normal);
                // Exit code 0 is only logged. Code 1 reports the SSPRSmbNotSecure warning, codes 2
                // and 3 share the SSPRUnableDetectSmbSecurity warning, and any other code is only
                // logged. No branch stops the configuration.
                switch (returnCode)
                {
                    case 0:
                        Log.TraceMsg("Configured Self-Service Password Reset central store is secure.");
                        break;
                    case 1:
                        CoreUtilities.ReportWarning(Properties.Resources.SSPRSmbNotSecure);
                        break;
                    case 2:
                    case 3:
                        CoreUtilities.ReportWarning(Properties.Resources.SSPRUnableDetectSmbSecurity);
                        break;
                    default:
                        Log.TraceMsg("Unknown return code of Self-Service Password Reset configuration tool.");
                        break;
                }
            }
            // Runs on both fresh installs and upgrades, always after any verification step.
            base.Configure(context);
        }

        private static string SSPRInstalledPath
        {
            get
            {
                // The "as string" cast turns a non-string value into null. In that case, or when
                // the value is empty, the property returns an empty string. The registry is read
                // again on each access.
                string path = RegistryUtilities.GetRegValue(SSPRInstallRegKey, InstallDirKeyName) as string;
                if (!string.IsNullOrEmpty(path))
                {
                    return ApiUtilities.ConvertPathToProgramFilesX86(path);
                }

                return string.Empty;
            }
        }

        public override IList<string> GetModulesToVerifyComponentNotInUse()
        {
            // If the install directory is not found, SSPRInstalledPath is empty and Path.Combine
            // returns each relative path unchanged. SSPRInstalledPath is evaluated once for each
            // entry.
            return new List<string>() { Path.Combine(SSPRInstalledPath, @"Self-Service Password Reset\Console\SSPRSnapIn.dll"),
                                      Path.Combine(SSPRInstalledPath, @"Self-Service Password Reset\Console\Obrotro.Console.CommonControls.dll") };
        }
    }
}
