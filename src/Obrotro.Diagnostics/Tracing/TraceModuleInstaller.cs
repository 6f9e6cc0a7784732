using System.Configuration.Install;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>Base of the installers that register a group of trace modules.</summary>
    public class TraceModuleInstaller : Installer
    {
        /// <summary>The group name of the FMA trace modules.</summary>
        public const string FmaGroup = "FMA";
    }
}
