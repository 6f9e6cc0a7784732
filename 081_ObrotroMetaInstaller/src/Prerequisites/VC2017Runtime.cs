/*
 * Describes the Visual C++ 2017 redistributable to the VCRuntimeComponent base in two forms:
 * installer name, folder, upgrade codes for the minimum and additional runtimes, expected runtime
 * version, display name and cost weights. VC2017RuntimeComponent chooses x86 or x64 values on
 * every property read through InstallationEnvironment.IsX64(). VC2017RuntimeComponent32 always
 * returns the x86 values. In both classes exit code 23 maps to one resource message, which is
 * logged and returned, and any other code yields null.
 */
using Obrotro.MetaInstaller.ComponentBase;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Prerequisites
{

    /// <summary>
    /// Every architecture-dependent property repeats the same IsX64 test, so ExeName, both upgrade
    /// codes and Name always describe the same architecture.
    /// </summary>
    public sealed class VC2017RuntimeComponent : VCRuntimeComponent
    {
        public VC2017RuntimeComponent(InstallationManager manager)
            : base(manager) { ;
        }
        protected override string ExeName
        {
            get
            {
                if (!InstallationEnvironment.IsX64())
                    return "vc_redist.x86.exe";
                else
                    return "vc_redist.x64.exe";
            }
        }
        protected override string BasePath
        {
            get
            {
                // Shared by both classes, so the x86 and x64 installers sit in this one folder.
                return @"Support\VcRedist_2017\";
            }
        }
        protected override string UpgradeCodeMinimumRuntime
        {
            get
            {
                // The x86 codes here are the same as those in VC2017RuntimeComponent32, so a
                // change to one must be made in both places.
                if (!InstallationEnvironment.IsX64())
                    return @"{65E5BD06-6392-3027-8C26-853107D3CF1A}";
                else
                    return @"{36F68A90-239C-34DF-B58C-64B30153CE35}";
            }
        }

        protected override string UpgradeCodeAdditionalRuntime
        {
            get
            {
                if (!InstallationEnvironment.IsX64())
                    return @"{C78B8E51-0C65-377E-85D1-282F689FE505}";
                else
                    return @"{9B0BAA88-E15F-3A1F-ACC0-B206E9DDF71C}";
            }
        }
        
        protected override string RuntimeVersionString
        {
            get
            {
                // Same version string as in the fixed x86 class, so both are expected to report
                // the same runtime build.
                return @"14.16.27012"; // VC++ 2017 v15.9.40 bundle version: 15.9.40335.0
            }
        }

        public override string Name
        {
            get {
                if (!InstallationEnvironment.IsX64())
                    return Resources.ComponentVC2017Runtime32;
                else
                    return Resources.ComponentVC2017Runtime64;
            }
        }
        public override double InstallCost
        {
            // Its install weight is about four times that of the fixed x86 class, which uses 5.
            get { return 20.0959833333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.0026; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        /// <summary>
        /// Only code 23 produces a message: it is logged through Log.TraceErr and then returned.
        /// Any other code returns null before anything is logged.
        /// </summary>
        public override string FailureReason(int errorCode)
        {
            string errorReason;
            if (errorCode == 23)
            {
                errorReason = Resources.ComponentVC2015Runtime_Error_0x17;
            }
            else
            {
                return null;
            }
            Log.TraceErr(errorReason);
            return errorReason;
        }
    }

    /// <summary>
    /// Fixed x86 variant whose properties never consult the machine architecture. It has its own
    /// cost weights: install 5, with zero configure and uninstall cost.
    /// </summary>
    public sealed class VC2017RuntimeComponent32 : VCRuntimeComponent
    {
        public VC2017RuntimeComponent32(InstallationManager manager) : base(manager) { ; }
        protected override string ExeName
        {
            get { return @"vc_redist.x86.exe"; }
        }
        protected override string BasePath
        {
            get { return @"Support\VcRedist_2017\"; }
        }

        protected override string UpgradeCodeMinimumRuntime
        {
            get { return @"{65E5BD06-6392-3027-8C26-853107D3CF1A}"; }
        }
        protected override string UpgradeCodeAdditionalRuntime
        {
            get { return @"{C78B8E51-0C65-377E-85D1-282F689FE505}"; }
        }
        protected override string RuntimeVersionString
        {
            get { return @"14.16.27012"; } // VC++ 2017 v15.9.40 bundle version: 15.9.40335.0
        }
        public override string Name
        {
            get { return Resources.ComponentVC2017Runtime32; }
        }
        public override double InstallCost
        {
            get { return 5; }
        }
        public override double ConfigureCost
        {
            get { return 0; }
        }
        public override double UninstallCost
        {
            get { return 0; }
        }
        /// <summary>
        /// Same mapping as the other class: code 23 gives the shared resource text, which is
        /// logged, and every other code gives null.
        /// </summary>
        public override string FailureReason(int errorCode)
        {
            string errorReason;
            if (errorCode == 23)
            {
                errorReason = Resources.ComponentVC2015Runtime_Error_0x17;
            }
            else
            {
                return null;
            }
            Log.TraceErr(errorReason);
            return errorReason;
        }
    }
}
