/*
 * Splits any sequence into consecutive lists of at most maxItemsCount items, built lazily, one
 * list per step of the caller's enumeration.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Rpc
{
    static class EnumerableSubsetExtension
    {
        /// <summary>
        /// This is an iterator, so the null and range checks run on the first MoveNext of the
        /// result, not at the call.
        /// </summary>
        public static IEnumerable<List<T>> SubsetsOf<T>(this IEnumerable<T> @set, int maxItemsCount)
        {
            if (@set == null)
                throw new ArgumentNullException("set");
            if (maxItemsCount <= 0)
                throw new ArgumentOutOfRangeException("maxItemsCount");

            using (var e = @set.GetEnumerator())
            {
                while (e.MoveNext())
                {
                    var subset = new List<T>(maxItemsCount);
                    // Counts down from maxItemsCount. With five items and a limit of 2 it yields
                    // [a,b], [c,d], then [e], which comes from the early return when the source
                    // runs out partway through a list.
                    for (var i = maxItemsCount; ; )
                    {
                        subset.Add(e.Current);
                        if (--i <= 0)
                            break;
                        if (!e.MoveNext())
                        {
                            yield return subset;
                            yield break;
                        }
                    }

                    yield return subset;
                }
            }
        }
    }
}
