using System;

namespace Obrotro
{
    /// <summary>
    /// Binds a property to the switch "/Name[:value]" (or "/ShortName[:value]") of a command line.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CommandLineParameterAttribute : Attribute
    {
        public string Name { get; set; }

        public string ShortName { get; set; }
    }
}
