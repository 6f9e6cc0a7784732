/*
 * Installs the broker agent from per-architecture MSI packages that share one upgrade code. On
 * configure it runs the broker agent configuration tool with switches built from the user's
 * preferences. Configure calls the static ConfigureBrokerAgent first and only then the base
 * Configure, and ConfigureBrokerAgent can also be called without an instance. The static
 * McsProvidedSelected flag is shared by all instances and changes which controller switch is sent,
 * so it has to be set before configuration runs.
 */
using System;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class BrokerAgentComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{BAF5CDCA-ED04-4FD6-B1CC-33BFEFAE3B5E}"; }
        }

        /// <summary>
        /// The 64-bit upgrade code is identical to the 32-bit one, so a single code matches the
        /// product on either architecture.
        /// </summary>
        protected override string UpgradeCode64
        {
            get { return "{BAF5CDCA-ED04-4FD6-B1CC-33BFEFAE3B5E}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\BrokerAgent_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\BrokerAgent_x64.msi"; }
        }

        /// <summary>
        /// Static, so a value set by any caller applies to every later ConfigureBrokerAgent call in
        /// the process.
        /// </summary>
        public static bool McsProvidedSelected { get { return _mcsProvidedSelected; } set { _mcsProvidedSelected = value; } }
        public override string Name
        {
            get { return Properties.Resources.ComponentBrokerAgent; }
        }

        public override double InstallCost
        {
            get { return 12.102525; }
        }

        public override double ConfigureCost
        {
            get { return 1.77625; }
        }

        public override double UninstallCost
        {
            get { return 31.9509125; }
        }
        
        private static bool _mcsProvidedSelected;

        public BrokerAgentComponent(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// Always reconfigurable, so the configure step is not skipped when a newer VDA is
        /// installed over an existing one.
        /// </summary>
        public override bool IsReconfigurable()
        {
            // Broker Agent configure typically should be run everytime a new VDA
            // version is installed, otherwise certain configurations
            // done by the configure step may not be retained for the new VDA version.
            return true;
        }

        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Configure() for BrokerAgentComponent.");
            
            ConfigureBrokerAgent();

            base.Configure(context);
        }

        public static void ConfigureBrokerAgent()
        {            
            // Switches are appended in a fixed order, and each ends with a space so the next one
            // can be concatenated. At most one controller-related switch is added, with
            // McsProvidedSelected taking precedence over ControllerNames, and ControllerNames over
            // FarmGuid. If none applies, no controller or site switch is sent.
            string strCommandLineParam = "/ExecutionMode:configure ";

            if(McsProvidedSelected)
            {
                // With MCS selected, a blank quoted controller list is passed and the user's
                // controller names are ignored.
                strCommandLineParam += "/CONTROLLERS:\" \" ";
            }
            else if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
            {
                // Embedded quotes are stripped so the list stays inside one quoted argument. For
                // example, ControllerNames a "b" c becomes /CONTROLLERS:"a b c".
                strCommandLineParam += "/CONTROLLERS:\"" + (InstallationEnvironment.UserPrefs.ControllerNames.Replace("\"", string.Empty)) + "\" ";
            }
            else if(!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.FarmGuid))
            {
                // Surrounding braces are trimmed from the site GUID, so "{1234}" gives
                // /SITE_GUID:1234.
                strCommandLineParam +=  "/SITE_GUID:"+ InstallationEnvironment.UserPrefs.FarmGuid.Trim(new char[] { '{', '}' }) + " ";                
            }

            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                strCommandLineParam += "/ENABLE_FIREWALL_PORT:TRUE ";
            }
            else
            {
                strCommandLineParam += "/ENABLE_FIREWALL_PORT:FALSE ";
            }

            // The port switch comes last and has no trailing space. It is left out entirely when
            // WcfPort is null.
            if (InstallationEnvironment.UserPrefs.WcfPort != null)
            {
                strCommandLineParam += "/PORTNUMBER:" + InstallationEnvironment.UserPrefs.WcfPort;
            }

            ConfigUtilities.ExecuteBrokerAgentConfigurationTool(strCommandLineParam);
        }

        protected override void InitializeDependencies()
        {            
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent32)));
            }
               
        }

        protected override bool UseInstallDir
        {
            get { return true; }
        }
    }
}
