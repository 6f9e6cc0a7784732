using System;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>Names the installer of the trace modules that a class uses.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class TraceModuleInstallerAttribute : Attribute
    {
        public TraceModuleInstallerAttribute(Type installerType)
        {
            InstallerType = installerType;
        }

        public Type InstallerType { get; }
    }
}
