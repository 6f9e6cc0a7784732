/*
 * Registers one shared instance under two interfaces. A Lazy runs create at most once, on the
 * first resolve of either interface, and both then return that same object.
 */
using System;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>Registers one lazily built <typeparamref name="TImpl"/> for two interfaces.</summary>
    public static class TypeResolver<TImpl, TI1, TI2>
        where TImpl : class, TI1, TI2
        where TI1 : class
        where TI2 : class
    {
        public static void Register(Func<TImpl> create)
        {
            var single = new Lazy<TImpl>(create);
            TypeResolver<TI1>.RegisterFactory(() => single.Value);
            TypeResolver<TI2>.RegisterFactory(() => single.Value);
        }
    }
}
