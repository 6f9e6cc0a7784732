/*
 * Installs, configures and removes the machine identity service agent MSI. On fresh installs it
 * sets INSTALL_MCSIO to 1 or 0 from the user preference. Configure records a MasterImage DWORD
 * under the configuration key and, for master images on virtual machines, raises the service pipe
 * timeout. Remove deletes that value, deletes the whole key when nothing else is left, and then
 * runs the base removal.
 */
using System;
using System.Linq;

using Microsoft.Win32;

using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class MpsComponent : VdaMsiComponent
    {
        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE that Configure writes and Remove cleans up.
        /// </summary>
        private const string SccmRegKey = @"SOFTWARE\Obrotro\Configuration";
        private const string SccmRegValue = @"MasterImage";

        #region Properties

        protected override string UpgradeCode32 { get { return "{30411FC2-9D05-43FE-9D85-A0F3BDDBD306}"; } }

        protected override string UpgradeCode64 { get { return "{30411FC2-9D05-43FE-9D85-A0F3BDDBD306}"; } }

        protected override string MsiPath32 { get { return @"Virtual Desktop Components\MachineIdentityServiceAgent_x86.msi"; } }

        protected override string MsiPath64 { get { return @"Virtual Desktop Components\MachineIdentityServiceAgent_x64.msi"; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentMachinePersonalityService; }
        }

        public override double InstallCost { get { return 3.57653333333333; } }

        public override double ConfigureCost { get { return 0.0052; } }

        public override double UninstallCost { get { return 1.90838; } }

        public override bool IsOptionalComponent{get { return true; }}
        #endregion

        public MpsComponent(InstallationManager manager)
            : base(manager)
        {
        }
        /// <summary>
        /// During upgrades no INSTALL_MCSIO value is appended. In either case the base parameters
        /// are added afterwards.
        /// </summary>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            if (!InstallationEnvironment.Upgrading)
            {
                if (InstallationEnvironment.UserPrefs.InstallMcsioWriteCachingDriver)
                {
                    msiParams.Append(@"INSTALL_MCSIO", @"1");
                }
                else
                {
                    msiParams.Append(@"INSTALL_MCSIO", @"0");
                }
            }
            base.CalculateMsiParameters(msiParams);
        }

        /// <summary>
        /// If the configuration key is missing, the registry cleanup is skipped and base.Remove still runs.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            // Set only when the key ends up with neither values nor subkeys. For example, a key
            // holding only MasterImage counts as empty once that value is gone, and is then
            // removed.
            bool isDeleteMasterImageRegistry = false;
            
            // Opened writable. Leaving the using block closes the handle before DeleteSubKeyTree
            // runs below.
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(SccmRegKey, writable: true))
            {
                if (regKey == null)
                {
                    Log.TraceMsg(@"Sccm Registry key: '{0}' does not exist.",SccmRegKey);
                    base.Remove(context);
                    return;
                }

                // The value is deleted by path through RegistryUtilities, and the name lists are
                // read after that request, so emptiness is judged on what remains.
                RegistryUtilities.DeleteRegValue(SccmRegKey, SccmRegValue);

                var regKeyValueName = regKey?.GetValueNames();
                var regKeySubKeyName = regKey?.GetSubKeyNames();

                isDeleteMasterImageRegistry = (regKeySubKeyName == null || !regKeySubKeyName.Any()) &&
                                              (regKeyValueName == null || !regKeyValueName.Any());
            }

            // DeleteSubKeyTree removes the key together with any children, but it runs here only
            // when none were found.
            if (isDeleteMasterImageRegistry)
            {
                Log.TraceMsg(@"Removing all Sccm registry keys in '{0}'", SccmRegKey);
                Registry.LocalMachine.DeleteSubKeyTree(SccmRegKey);
            }

            // base.Remove runs on both paths, after any registry cleanup.
            base.Remove(context);
        }

        public override void Configure(InstallationContext context)
        {
            // Defaults to false, so physical machines and non-master images record MasterImage as
            // 0.
            bool isMasterImage = false;

            if (InstallationEnvironment.UserPrefs.IsVirtualMachine)
            {
                isMasterImage = InstallationEnvironment.UserPrefs.MasterImage;
                if (InstallationEnvironment.UserPrefs.MasterImage)
                {
                    ConfigureMscio();
                }
            }
            // Written on every Configure, before the base configuration runs.
            RegistryUtilities.SetRegValue(SccmRegKey, SccmRegValue, isMasterImage ? 1 : 0, RegistryValueKind.DWord);

            base.Configure(context);
        }

        /// <summary>
        /// Empty, so there are no prerequisites.
        /// </summary>
        protected override void InitializeDependencies()
        {
            // None
        }

        protected override bool UseInstallDir
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Raises ServicesPipeTimeout, in milliseconds, to 120000 (two minutes) unless it already
        /// exceeds that. An existing 60000 or 120000 is overwritten with 120000, 180000 is left
        /// alone, and a missing value is created. Errors, including a stored value that is not an
        /// int, are logged and not rethrown, so Configure carries on.
        /// </summary>
        private static void ConfigureMscio()
        {
            const int PipeTimeout2Min = 120000;
            const string PipeTimeoutControl = @"System\CurrentControlSet\Control";
            const string PipeTimeoutControlName = "ServicesPipeTimeout";

            try
            {
                if (RegistryUtilities.CheckRegKeyRegValueExists(PipeTimeoutControl, PipeTimeoutControlName))
                {
                    var regValue = (int)RegistryUtilities.GetRegValue(PipeTimeoutControl, PipeTimeoutControlName);
                    // X8 prints eight hex digits, so 120000 is logged as 0001D4C0.
                    Log.TraceMsg(@"Current value of {0} under {1} is {2:X8}.", PipeTimeoutControlName, PipeTimeoutControl, regValue);
                    if (regValue > PipeTimeout2Min)
                    {
                        return;
                    }
                }

                Log.TraceMsg(@"Setting {0} under {1} to {2:X8}.", PipeTimeoutControlName, PipeTimeoutControl, PipeTimeout2Min);

                RegistryUtilities.SetRegValue(
                    PipeTimeoutControl,
                    PipeTimeoutControlName,
                    PipeTimeout2Min,
                    RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                Log.TraceErr(@"Error setting {0}: {1}", PipeTimeoutControlName, e);
            }
        }
    }
}
