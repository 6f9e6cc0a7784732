namespace Obrotro.Fma.Sdk.Platform
{
    using Obrotro.Fma.Sdk.Utilities;

    /// <summary>
    /// The implementations of the platform's abstractions: what the service registered (TypeResolver), else the
    /// platform's own (the timer factory).
    /// </summary>
    public static class Abstractions
    {
        static Abstractions()
        {
            if (TypeResolver<ITimerFactory2>.Instance == null)
            {
                TypeResolver<ITimerFactory2>.Instance = new Win32TimerFactory();
            }
        }

        public static T Implementation<T>()
            where T : class
        {
            return TypeResolver<T>.Instance;
        }
    }
}
