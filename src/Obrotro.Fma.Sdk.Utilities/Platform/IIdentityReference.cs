namespace Obrotro.Fma.Sdk.Platform
{
    using System;

    /// <summary>An account or a SID of the platform, translatable to the other form.</summary>
    public interface IIdentityReference
    {
        string Value { get; }

        IIdentityReference Translate(Type targetType);
    }
}
