using System;
using System.Collections.Generic;

namespace Obrotro.Fma.Sdk.Utilities.Functional
{
    /// <summary>Functional helpers on sequences.</summary>
    public static class EnumerableExtensions
    {
        /// <summary>Runs <paramref name="action"/> on each item.</summary>
        public static void Iter<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }
    }
}
