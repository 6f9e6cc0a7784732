namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>The implementations of the platform's abstractions that the service registered (see Platform.Abstractions).</summary>
    public sealed class PlatformAbstractions
    {
        public T Implementation<T>()
            where T : class
        {
            return Obrotro.Fma.Sdk.Platform.Abstractions.Implementation<T>();
        }
    }
}
