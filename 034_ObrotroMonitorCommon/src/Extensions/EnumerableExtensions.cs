namespace Obrotro.Monitor.Common.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A group join flattened in one call: each outer item with its group, then each item of the collection that
    /// the group gives (a left outer join when that collection is the group's DefaultIfEmpty).
    /// </summary>
    public static class EnumerableExtensions
    {
        public static IEnumerable<TResult> GroupJoin<TOuter, TInner, TKey, TGroup, TCollection, TResult>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner,
            Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector, Func<TOuter, IEnumerable<TInner>, TGroup> groupSelector,
            Func<TGroup, IEnumerable<TCollection>> collectionSelector, Func<TGroup, TCollection, TResult> resultSelector)
        {
            return outer.GroupJoin(inner, outerKeySelector, innerKeySelector, groupSelector).SelectMany(collectionSelector, resultSelector);
        }
    }
}
