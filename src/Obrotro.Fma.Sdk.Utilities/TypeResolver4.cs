/*
 * Registers one shared instance under three interfaces through a single Lazy, so create runs at
 * most once. If create throws, Lazy keeps that exception and throws it again on every later
 * resolve of any of the three.
 */
using System;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>Registers one lazily built <typeparamref name="TImpl"/> for three interfaces.</summary>
    public static class TypeResolver<TImpl, TI1, TI2, TI3>
        where TImpl : class, TI1, TI2, TI3
        where TI1 : class
        where TI2 : class
        where TI3 : class
    {
        public static void Register(Func<TImpl> create)
        {
            var single = new Lazy<TImpl>(create);
            TypeResolver<TI1>.RegisterFactory(() => single.Value);
            TypeResolver<TI2>.RegisterFactory(() => single.Value);
            TypeResolver<TI3>.RegisterFactory(() => single.Value);
        }
    }
}
