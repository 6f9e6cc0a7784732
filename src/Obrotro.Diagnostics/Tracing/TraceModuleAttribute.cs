using System;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>Names a trace module, by name and GUID, or by its installer and name.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class TraceModuleAttribute : Attribute
    {
        public TraceModuleAttribute(string name, string guid)
        {
            Name = name;
            Guid = guid;
        }

        public TraceModuleAttribute(Type installer, string name)
        {
            Installer = installer;
            Name = name;
        }

        public string Name { get; }

        public string Guid { get; }

        public Type Installer { get; }

        public string GroupName { get; set; }
    }
}
