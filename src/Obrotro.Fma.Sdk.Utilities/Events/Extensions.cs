/*
 * The delegate arrives as a parameter, so the null test and the call use one copy even if another
 * thread unsubscribes in between.
 */
using System;

namespace Obrotro.Fma.Sdk.Utilities.Events
{
    /// <summary>Raising events without a null check at each caller.</summary>
    public static class Extensions
    {
        public static void Fire(this EventHandler handler, object sender, EventArgs args)
        {
            if (handler != null)
            {
                handler(sender, args);
            }
        }

        public static void Fire<T>(this EventHandler<T> handler, object sender, T args)
        {
            if (handler != null)
            {
                handler(sender, args);
            }
        }
    }
}
