using System;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>
    /// Holds the one instance that serves <typeparamref name="T"/>. The instance is either set directly or
    /// registered lazily (TypeResolver&lt;TImpl, TI1, TI2&gt;.Register): it is then built on the first read.
    /// </summary>
    public static class TypeResolver<T> where T : class
    {
        private static readonly object Sync = new object();
        private static volatile T instance;
        private static Func<T> factory;

        public static T Instance
        {
            get
            {
                if (instance == null && factory != null)
                {
                    lock (Sync)
                    {
                        if (instance == null && factory != null)
                        {
                            instance = factory();
                        }
                    }
                }

                return instance;
            }

            set
            {
                lock (Sync)
                {
                    instance = value;
                    factory = null;
                }
            }
        }

        /// <summary>Builds the instance with <paramref name="create"/> on the first read of Instance.</summary>
        internal static void RegisterFactory(Func<T> create)
        {
            lock (Sync)
            {
                instance = null;
                factory = create;
            }
        }
    }
}
