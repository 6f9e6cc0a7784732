/*
 * Describes the DesktopDirector web package to the ServerMsiComponent base. One MSI path and one
 * upgrade code serve both bitnesses, alongside constant costs and a display name. Its dependencies
 * are the .NET 4.7.1, IIS and policy components, plus remote assistance where the base reports it
 * is supported. DirectorUrl reads the installed URL from the registry, falling back to the 32-bit
 * view and then to a localhost default. The configuration command line is either an upgrade flag
 * or a /ddc list built from user preferences.
 */
using System;
using Microsoft.Win32;
using Unity;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class DMCComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{FD7BF332-B1FB-4081-BBFF-77D8A71A927D}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                // This is the same GUID as UpgradeCode32, so one upgrade code covers both
                // bitnesses.
                return "{FD7BF332-B1FB-4081-BBFF-77D8A71A927D}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"DesktopDirector\DesktopDirector.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                // This is the same path as MsiPath32, so a single package serves 32-bit and 64-bit
                // machines.
                return @"DesktopDirector\DesktopDirector.msi";
            }
        }

        public DMCComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 114.2406833333333;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 4.26431666666667;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 8.88548;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentDMC;
            }
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent<DotNet471Component>());
            Dependencies.Add(Manager.GetComponent<IisComponent>());
            Dependencies.Add(Manager.GetComponent<PolicyComponent>());
            // IsSupportedOnThisMachine comes from the base. When it is false,
            // RemoteAssistanceComponent is never added to Dependencies.
            if (IsSupportedOnThisMachine)
            {
                Dependencies.Add(Manager.GetComponent<RemoteAssistanceComponent>());
            }
        }

        protected override bool CallPipcDuringUpgrade
        {
            // Returning true opts this component in to the base's Pipc step during upgrades.
            get { return true; }
        }

        public override string RegistryConfigurationPath()
        {
            return @"DesktopDirector";
        }

        public string DirectorUrl
        {
            get
            {
                // The native registry view is read first: RegistryConfigurationPath is appended to
                // the Software subkey and the value named URL is read.
                var url = RegistryUtilities.GetRegValue(@"Software\Obrotro\" + RegistryConfigurationPath(), "URL");
                // The Wow6432Node copy is tried only when the first read found nothing and the
                // machine is 64-bit.
                if (url == null && InstallationEnvironment.IsX64())
                {
                    url = RegistryUtilities.GetRegValue(@"Software\Wow6432Node\Obrotro\" + RegistryConfigurationPath(), "URL");
                }
                // The localhost default is used when neither registry location returned a value.
                return url == null ? "http://localhost/Director/" : url as string;
            }
        }

        protected override string CalculateConfigCommandLineParams()
        {
            string param;

            // Because && binds tighter than ||, this reads PerformingUpgrade || (Upgrading &&
            // NeedsUpgrading). An upgrade therefore wins over any configured controller names.
            if (PerformingUpgrade || InstallationEnvironment.Upgrading && NeedsUpgrading)
            {
                param = "/UPGRADE";
            }
            else if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
            {
                // For example, if the list comes back as ddc1 and ddc2, the loop builds /ddc
                // "ddc1,ddc2, and TrimEnd removes the trailing comma before the closing quote is
                // added. An empty list yields /ddc "".
                var ddcs = CoreUtilities.CreateControllerDnsList(InstallationEnvironment.UserPrefs.ControllerNames);
                param = "/ddc \"";
                foreach (var ddc in ddcs)
                {
                    param += ddc + ",";
                }
                param = param.TrimEnd(new[] { ',' });
                param += "\"";
            }
            else
            {
                // With no controller names in the user preferences, the package is pointed at the
                // local machine.
                param = "/ddc localhost";
            }
            return param;
        }
    }
}
