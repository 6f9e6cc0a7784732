using System;
using Obrotro.MetaInstaller.Analytics;
using System.Security.Principal;
using System.Windows;
using Microsoft.Win32;
using System.ServiceProcess;
using Obrotro.MetaInstaller.Exceptions;
using System.Management.Automation;
using System.Management;
using System.Windows.Interop;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Windows.Markup;
using System.Windows.Controls;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// SSPRMetaInstallerComponent
    /// This class instantiates the self-service password reset component 
    /// </summary>
    public sealed class SSPRMetaInstallerComponent : MetaInstallerComponent
    {
        /// <summary>
        /// SSPRMetaInstallerComponent constructor. Requires an instance of the InstallationManager class as
        /// parameter to the constructor.
        /// </summary>
        /// <param name="manager">Instance of IntallationManager class</param>
        public SSPRMetaInstallerComponent(InstallationManager manager)
        {
            // A null manager is rejected here so that the component never exists without the
            // installation manager it reports to.
            if (manager == null)
            {
                throw new ArgumentNullException("manager", "An instance of InstallationManager must be specified for this component.");
            }

            // Set before the registry paths below; the component is registered as not modifiable
            // from the Add/Remove Programs entry.
            this.ArpNoModify = true;

            this.Manager = manager;
            // Product settings live under the vendor key named after ProductName.SSPR.
            this.ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.SSPR;
            // The uninstall entry uses the same product name as its subkey, so the two paths must
            // change together.
            this.ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.SSPR;
        }

        /// <summary>
        /// This property indicates the estimated install cost of this component for progress feedback purposes
        /// </summary>
        /// <value>The install cost</value>
        public override double InstallCost
        {
            get
            {
                // Install cost is a relative weight for progress feedback, compared against the
                // costs of the other components rather than measured in any unit.
                return 7.0;
            }
        }

        /// <summary>
        /// This property indicates the estimated configure cost of this component for progress feedback purposes
        /// </summary>
        /// <value>The configure cost</value>
        public override double ConfigureCost
        {
            get
            {
                // Zero means this component adds nothing to the configure part of the progress
                // bar.
                return 0.0f;
            }
        }


        /// <summary>
        /// This property indicates the estimated uninstall cost of this component for progress feedback purposes
        /// </summary>
        /// <value>The uninstall cost</value>
        public override double UninstallCost
        {
            get
            {
                // Zero means this component adds nothing to the uninstall part of the progress
                // bar.
                return 0.0f;
            }
        }
    }
}
