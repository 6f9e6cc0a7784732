/*
 * Memoizes a conversion function. The first Resolve of a key runs the resolver and caches the
 * result, and later calls read the cache. A failing resolver is logged and rethrown as
 * InvalidDataException, and nothing is cached for that key. Dispose clears and drops both the
 * cache and the resolver, so the instance cannot be used afterwards.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using Obrotro.Fma.Sdk.Utilities;

    public class PropertyResolver<TInput, TResolved> : IDisposable {
        private IDictionary<TInput, TResolved> resolved;
        private Func<TInput, TResolved> resolver;

        public PropertyResolver(Func<TInput, TResolved> resolver) {
            this.resolved = new Dictionary<TInput, TResolved>();
            this.resolver = resolver;
        }

        public TResolved Resolve(TInput toResolve) {
            // A null key makes the dictionary throw ArgumentNullException here, before the try
            // block and the resolver are reached.
            if (!this.resolved.ContainsKey(toResolve)) {
                try {
                    this.resolved.Add(toResolve, resolver(toResolve));
                } catch (Exception ex) {
                    Log.TraceErr("Conversion error in Property Resolver.  Exception is {0}", ex);
                    // The key is formatted with the invariant culture, and the resolver's
                    // exception becomes the inner exception.
                    throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture, "Failed to resolve {0}", toResolve), ex);
                }
            }

            // The key is always present here, either found or just added.
            return this.resolved[toResolve];
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                this.resolved.Clear();
                this.resolved = null;
                this.resolver = null;
            }
        }
    }
}
