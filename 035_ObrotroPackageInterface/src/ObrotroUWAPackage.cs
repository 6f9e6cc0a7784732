using System.ComponentModel;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;
using System.Security.Principal;
using System.Runtime.ExceptionServices;
using System.Security;
using Microsoft.Win32;


namespace Obrotro.PackageInterface
{
    /// <summary>
    /// ObrotroUWAPackage class is used to hold information about installed UWA
    /// Package.
    /// </summary>
    public class ObrotroUWAPackage
    {
        /// <summary>
        /// Every property is a settable string with no validation, so any of them may be null until
        /// the component that fills this holder assigns it.
        /// </summary>
        public string ObrotroUWAVersion { get; set; }
        public string FullPackageName { get; set; }
        public string UserAppModelId { get; set; }
        public string DisplayName { get; set; }
        public string Id { get; set; }
        public string CmdLine { get; set; }
        public string Description { get; set; }
        public string InstalledLocation { get; set; }
        public string ModuleName { get; set; }
        public string Square44x44LogoName { get; set; }
        /// <summary>
        /// Separate from ObrotroUWAVersion; both are kept as plain strings.
        /// </summary>
        public string windowsPkgVersion { get; set; }

    }
}
