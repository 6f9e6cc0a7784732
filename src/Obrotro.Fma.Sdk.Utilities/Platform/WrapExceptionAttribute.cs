namespace Obrotro.Fma.Sdk.Platform
{
    using System;

    /// <summary>Marks a platform call whose exceptions the platform layer wraps.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class WrapExceptionAttribute : Attribute
    {
    }
}
