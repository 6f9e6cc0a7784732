using System;

namespace Obrotro.Diagnostics
{
    /// <summary>Names a trace module: its name and its GUID (given with or without braces).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string moduleName, string moduleGuid)
        {
            ModuleName = moduleName;
            ModuleGuid = moduleGuid;
        }

        public string ModuleName { get; }

        public string ModuleGuid { get; }
    }
}
