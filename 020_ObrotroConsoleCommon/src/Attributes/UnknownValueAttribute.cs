using System;

namespace Obrotro.Console.Common.Attributes
{
    /// <summary>Marks the enum member that stands for an unknown value (see EnumExtensions).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class UnknownValueAttribute : Attribute
    {
    }
}
