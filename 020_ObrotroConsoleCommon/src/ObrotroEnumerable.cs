/*
 * Combines two sequences pair by pair through a selector, lazily, and stops as soon as either
 * sequence runs out.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Console.Common
{
    public static class ObrotroEnumerable
    {
        /// <summary>
        /// As an iterator method, this runs its argument checks only when enumeration starts, not
        /// at the call. For example, [1,2,3] with ["a","b"] yields two results.
        /// </summary>
        public static IEnumerable<TResult> Zip<TFirst, TSecond, TResult>(this IEnumerable<TFirst> first, IEnumerable<TSecond> second, Func<TFirst,TSecond,TResult> resultSelector)
        {
            if (first == null)
            {
                throw new ArgumentNullException("first");
            }

            if (second == null)
            {
                throw new ArgumentNullException("second");
            }

            if (resultSelector == null)
            {
                throw new ArgumentNullException("resultSelector");
            }

            // The first enumerator is advanced before the second, so once the first is exhausted
            // the second is not advanced again. Both enumerators are disposed when enumeration
            // ends or the iterator is disposed.
            using(IEnumerator<TFirst> firstEnumerator = first.GetEnumerator())
            using(IEnumerator<TSecond> secondEnumerator = second.GetEnumerator())
                while(firstEnumerator.MoveNext() && secondEnumerator.MoveNext())
                    yield return resultSelector(firstEnumerator.Current,secondEnumerator.Current);
        }
    }
}
