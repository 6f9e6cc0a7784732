namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>The platform's abstractions as a value that a class can hold.</summary>
    public static class Platform
    {
        public static PlatformAbstractions Abstractions { get; } = new PlatformAbstractions();
    }
}
