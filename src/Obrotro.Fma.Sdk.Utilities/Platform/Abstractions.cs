namespace Obrotro.Fma.Sdk.Platform
{
    using Obrotro.Fma.Sdk.Utilities;

    /// <summary>The implementations of the platform's abstractions that the service registered.</summary>
    public static class Abstractions
    {
        public static T Implementation<T>()
            where T : class
        {
            return TypeResolver<T>.Instance;
        }
    }
}
