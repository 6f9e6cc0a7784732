using System.Configuration.Install;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// Base of the parts' trace-module classes. A part names its module with <see cref="TracingModuleAttribute"/>
    /// and installs it with [RunInstaller(true)], so the module is an installer.
    /// </summary>
    public abstract class TraceModule : Installer
    {
    }
}
