/*
 * Test component that requests an immediate reboot when it is installed, and marks itself
 * installed with a DWORD value of 1 under HKLM\Software\Obrotro\RalveVanSetup. Its installed
 * checks read that same value back, so once the value is set, a later Install does nothing.
 */
using System;
using System.Data;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Obrotro.MetaInstaller.TestComponents.Components
{
    public class RebootComponent : InstallableComponent
    {
        public RebootComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override string Name
        {
            get { return "Test reboot component"; }
        }

        public override bool AlreadyInstalled
        {
            get
            {
                try
                {
                    RegistryKey componentKey = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\RalveVanSetup");
                    // Any failure here reports the component as not installed. This includes a
                    // missing value, because unboxing null to int throws and the exception is
                    // caught.
                    if (componentKey != null && (int)componentKey.GetValue("Reboot component") == 1)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                return false;
            }
        }

        public override bool AVersionIsInstalled
        {
            get
            {
                // No version is tracked, so any installed copy counts as this version.
                return this.AlreadyInstalled;
            }
        }

        public override double InstallCost
        {
            get { return 1; }
        }

        public override double ConfigureCost
        {
            get { return 0; }
        }

        public override double UninstallCost
        {
            get { return 1; }
        }


        protected override void InitializeDependencies()
        {
            // no dependencies
        }

        public override void Install(InstallationContext context)
        {
            if (!AlreadyInstalled)
            { 
                // The reboot is recorded before the registry write, so it is still requested if
                // that write fails and the exception is swallowed.
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, "Reboot component");
                try
                {
                    RegistryKey componentKey = Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\RalveVanSetup", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (componentKey != null)
                    {
                        // Storing the value as a DWord keeps the (int) cast in AlreadyInstalled
                        // valid.
                        componentKey.SetValue("Reboot component", 1, RegistryValueKind.DWord);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Nothing is removed, so the registry flag stays set and AlreadyInstalled keeps returning
        /// true.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
        }
    }
}
