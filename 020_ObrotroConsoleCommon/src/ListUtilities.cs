using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obrotro.Console.Common.Properties;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Extension helpers for lists, collections and dictionaries; the null checks below follow each
    /// method's own rules and are not uniform.
    /// </summary>
    public static class ListUtilities
    {
        /// <summary>
        /// Remove all items in a list based on a delegate.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <param name="shouldRemove">A delegate which...</param>
        public static void RemoveItems<T>(this IList<T> items, Func<T, bool> shouldRemove)
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            if (shouldRemove == null)
            {
                throw new ArgumentNullException("shouldRemove");
            }

            // Walks backwards so RemoveAt only shifts items that were already visited; removing
            // index 2 of 5 moves items 3 and 4 down, and neither is checked again.
            for (int i = items.Count - 1; i >= 0; --i)
            {
                if (shouldRemove(items[i]))
                {
                    items.RemoveAt(i);
                }
            }            
        }

        /// <summary>
        /// Remove a list of items from a list.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items">The list to remove items from</param>
        /// <param name="itemsToRemove">The items to be removed</param>
        /// <remarks>Items will be removed for EVERY match</remarks>
        public static void RemoveItems<T>(this IList<T> items, IEnumerable<T> itemsToRemove)
        {
            // Only itemsToRemove is checked here; a null items list is rejected by the delegate
            // overload, after the set has been built.
            if (itemsToRemove == null)
            {
                throw new ArgumentNullException("itemsToRemove");
            }

            // Membership is decided by ObjectReferenceEqualityComparer<T>, not by T's Equals, and
            // every list entry that matches is removed.
            HashSet<T> remove = new HashSet<T>(itemsToRemove, new ObjectReferenceEqualityComparer<T>());
            RemoveItems(items, remove.Contains);
        }

        /// <summary>
        /// Add a range of items to a collection
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="items"></param>
        // This extension method actually replicates the requested behaviour
        // This should always have been here!
        public static void AddRange<T>(this ICollection<T> list, IEnumerable<T> items)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            // A null source is a no-op, unlike a null target.
            if (items == null)
            {
                return;
            }

            foreach (T item in items)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Clear a collection and then add a range of items
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="items"></param>
        // This extension method actually replicates the requested behaviour
        // This should always have been here!
        public static void ClearAndAddRange<T>(this ICollection<T> list, IEnumerable<T> items)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            // Clears before adding, so a null items argument leaves the collection empty.
            list.Clear();
            AddRange(list, items);
        }

        /// <summary>
        /// Simple wrapper to emulate List(Sst).ForEach with IList(Of ...)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="action"></param>
        public static void ForEach<T>(this IEnumerable<T> list, Action<T> action)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            foreach (T item in list)
            {
                action(item);
            }
        }

		/// <summary>
		/// One flag drives both de-duplication and sorting, and comparison is always
		/// case-insensitive.
		/// </summary>
		public static string ValuesAsString<T>(this IEnumerable<T> items, bool removeDuplicates)
		{
			return ValuesAsString(items, removeDuplicates, removeDuplicates, true);
		}

		/// <summary>
        /// Simple wrapper around using String.Format to show values of collection in a simple format. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <param name="removeDuplicates"></param>
        /// <returns></returns>
        /// <remarks>Converts "null" to Resources.EmptyField additionally removes duplicates if asked</remarks>
		public static string ValuesAsString<T>(this IEnumerable<T> items, bool removeDuplicates, bool sortItems, bool caseInsensitive)
		{
			// A null collection and an empty one both give CommonResources.EmptyField.
			if (items == null)
			{
				return CommonResources.EmptyField;
			}

			List<T> list = items.ToList();
			if (!list.Any())
			{
				return CommonResources.EmptyField;
			}

			IEnumerable<string> comps;
			if (removeDuplicates)
			{
				List<string> removed = new List<string>();
				HashSet<string> values = new HashSet<string>(caseInsensitive ? StringComparer.CurrentCultureIgnoreCase : StringComparer.Ordinal);
				// Where runs lazily inside this foreach, so each value added to the set filters
				// later repeats. Case-insensitively, "A","a","B" gives "A","B", keeping the first
				// spelling seen.
				foreach (string valueAsString in list.Select(value => value == null ? CommonResources.EmptyField : value.ToString()).Where(valueAsString => ! values.Contains(valueAsString)))
				{
					removed.Add(valueAsString);
					values.Add(valueAsString);
				}

				comps = removed;
			}
			else
			{
				comps = list.Select(x => x == null ? CommonResources.EmptyField : x.ToString());
			}
		

			// Sorting happens after de-duplication and uses the same comparer.
			if (sortItems)
			{
				comps = comps.OrderBy(x => x, caseInsensitive ? StringComparer.CurrentCultureIgnoreCase : StringComparer.Ordinal);
			}

			StringBuilder result = new StringBuilder(); 
			bool first = true;
			foreach (string valueAsString in comps)
			{
				// The separator goes only between values: "x","y","z" gives x, sep, y, sep, z with
				// nothing trailing.
				if (!first)
				{
					result.Append(CommonResources.ListSeparator);
				}

				result.Append(valueAsString);
				first = false;
			}
			
			return result.ToString();
		}

    	public static string ValuesAsString<T>(this IEnumerable<T> items)
        {
			return ValuesAsString(items, false);
        }

		/// <summary>
		/// Finds the Index of the first value in a collection that matches the criteria defined by the predicate
		/// </summary>
		/// <typeparam name="T">The type of the collection to find the index in</typeparam>
		/// <param name="items">The source to find the index in</param>
		/// <param name="condition">The predicate delegate to determine if the val lue is an item in the collection</param>
		/// <returns> The index in the collection, -1 if not found</returns>
		/// <exception cref="ArgumentNullException">items and condition cannot be null</exception>
		public static int FindIndex<T>(this IEnumerable<T> items, Func<T, bool> condition)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}
			if (condition == null)
			{
				throw new ArgumentNullException("condition");
			}

			// The index counts enumerated items, so it is only meaningful for sequences with a
			// stable order.
			int i = 0;
			foreach (T item in items)
			{
				if (condition(item))
				{
					return i;
				}
				i++;
			}

			return -1;
		}

		/// <summary>
		/// given two pre-sorted lists, brings the existing items up to date with the new ones.
		/// 
		/// eg. 4 cases:
		/// - identical item - update values and move on
		/// - item in existing list but not in new one - remove it
		/// - item in new list, but not in existing - insert it
		/// - end of one of the lists - remove or add for the remaining items
		/// 
		/// Requires item in existing + item in new must be totally ordered with an equality operation equivalent to sortCompare == 0
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="existingItems"></param>
		/// <param name="newItems"></param>
		/// <param name="updateItem"></param>
		/// <param name="sortCompare"></param>

		public static void SynchronizeLists<T>(this IList<T> existingItems, IEnumerable<T> newItems, Action<T, T> updateItem, Func<T, T, int> sortCompare)
		{
			var sortedNewItems = newItems.ToList();

			// Both lists must be in the same order before the merge; existingItems is sorted in
			// place and newItems is copied first.
			existingItems.SortList(sortCompare);
			sortedNewItems.Sort((item1, item2) => sortCompare(item1, item2));

			// now iterate them both in parallel, like a merge sort

			int i = 0;
			// Invariant: positions 0 to i-1 of existingItems already match sortedNewItems. For
			// existing [1,3,4] and new [2,3,5]: 1 is removed, 2 is inserted, 3 is updated, 4 is
			// removed, and 5 is appended, giving [2,3,5].
			while (i < existingItems.Count())
			{
				if (i < sortedNewItems.Count())
				{
					T existing = existingItems[i];
					T newer = sortedNewItems[i];

					// The existing item sorts before the new one, so it has no counterpart; i
					// stays put because the next existing item slides into position i.
					if (sortCompare(existing, newer) < 0)
					{
						existingItems.RemoveAt(i);
					}
					else if (sortCompare(existing, newer) > 0)
					{
						// The new item is inserted ahead; after i++, the same existing item is
						// compared against the next new item.
						existingItems.Insert(i, newer);
						i++;
					}
					else
					{
						// Equal items keep the existing instance; updateItem copies values from
						// the new one into it.
						updateItem(existing, newer);
						i++;
					}
				}
				else
				{
					// The new list is exhausted, so every remaining existing item is removed.
					existingItems.RemoveAt(i);
				}
			}

			// This starts at existingItems.Count(), which equals i here, so only new items past
			// the merge are appended.
			for (int index = existingItems.Count(); index < sortedNewItems.Count(); index++)
			{
				existingItems.Add(sortedNewItems[index]);
			}
		}

		public static bool IsSortedAscending<T>(this IList<T> collection, Func<T, T, int> sortCompare)
		{
			// Count - 1 is -1 for an empty list, so empty and single-item lists count as sorted.
			// Equal neighbours are allowed.
			for (int i = 0; i < collection.Count - 1; ++i)
			{
				if (sortCompare(collection[i], collection[i + 1]) > 0)
					return false;
			}

			return true;
		}

		public static void SortList<T>(this IList<T> collection, Func<T, T, int> sortCompare)
		{
			// List.Sort and Array.Sort are unstable, so returning early keeps the order of equal
			// items in an already sorted list and avoids any writes.
			if (collection.IsSortedAscending(sortCompare))
				return;

			List<T> sortedList = collection as List<T>;
			if (sortedList != null)
			{
				sortedList.Sort((x, y) => sortCompare(x, y));

				return;
			}

			T[] array = collection as T[];
			if (array != null)
			{
				Array.Sort(array, (x, y) => sortCompare(x, y));

				return;
			}

			// Other IList types are sorted through a copy and written back one element at a time
			// through the indexer.
			sortedList = collection.ToList();
			sortedList.Sort((x, y) => sortCompare(x, y));
			for (int i = 0; i < collection.Count; ++i)
			{
				collection[i] = sortedList[i];
			}
		}

		/// <summary>
		/// Convert an existing IEnumerable to a hashset
		/// </summary>
		/// <typeparam name="TObj"></typeparam>
		/// <param name="input"></param>
		/// <returns>Returns Hashset</returns>
		/// <exception cref="ArgumentNullException">input can not be null</exception>
		public static HashSet<TObj> ToHashSet<TObj>(this IEnumerable<TObj> input)
		{
			// ReSharper disable ConditionIsAlwaysTrueOrFalse - because we can't control quite the API (yet)
			if (input == null)
			{
				throw new ArgumentNullException("input");
			}
			// ReSharper restore ConditionIsAlwaysTrueOrFalse

			HashSet<TObj> output = new HashSet<TObj>();

			// Duplicates collapse under the default comparer for TObj.
			foreach (var item in input)
			{
				output.Add(item);
			}

			return output;
		}

		/// <summary>
		/// Convert an existing IEnumerable to a hashset
		/// </summary>
		/// <typeparam name="TOut"></typeparam>
		/// <typeparam name="TIn"></typeparam>
		/// <param name="input">Original enumerable</param>
		/// <param name="elementSelector">Used to select what is save to the HashSet</param>
		/// <returns>Returns The Hashset</returns>
		/// <exception cref="ArgumentNullException">either input or elementSelector can not be null </exception>
		public static HashSet<TOut> ToHashSet<TOut, TIn>(this IEnumerable<TIn> input, Func<TIn, TOut> elementSelector)
		{
			// ReSharper disable ConditionIsAlwaysTrueOrFalse - because we can't control quite the API (yet)
			if (input == null)
			{
				throw new ArgumentNullException("input");
			}
			if (elementSelector == null)
			{
				throw new ArgumentNullException("elementSelector");
			}
			// ReSharper restore ConditionIsAlwaysTrueOrFalse

			HashSet<TOut> output = new HashSet<TOut>();

			foreach (var item in input)
			{
				output.Add(elementSelector(item));
			}

			return output;
		}

		/// <summary>
		/// Convert an existing IEnumerable to a HashSet
		/// </summary>
		/// <typeparam name="TOut"></typeparam>
		/// <typeparam name="TIn"></typeparam>
		/// <param name="input">original IEnumerable</param>
		/// <param name="comparer">used to decide if things are equal</param>
		/// <param name="elementSelector">used for what should be saved to the HashSet</param>
		/// <exception cref="ArgumentNullException">comparer, input, elementSelector can't be null</exception>
		/// <returns>Returns Hashset</returns>
		public static HashSet<TOut> ToHashSet<TOut, TIn>(this IEnumerable<TIn> input, IEqualityComparer<TOut> comparer, Func<TIn, TOut> elementSelector)
		{
			// ReSharper disable ConditionIsAlwaysTrueOrFalse - because we can't control quite the API (yet)
			if (input == null)
			{
				throw new ArgumentNullException("input");
			}
			if (comparer == null)
			{
				throw new ArgumentNullException("comparer");
			}
			if (elementSelector == null)
			{
				throw new ArgumentNullException("elementSelector");
			}
			// ReSharper restore ConditionIsAlwaysTrueOrFalse

			HashSet<TOut> output = new HashSet<TOut>(comparer);

			foreach (var item in input)
			{
				output.Add(elementSelector(item));
			}

			return output;
		}

		public static IEnumerable<T> SelectUnique<T>(this IEnumerable<T> list, Func<T, object> uniqueProperty)
		{
			// Keeps the first item for each key, in order of first appearance. The result is
			// deferred until enumerated.
			return list.GroupBy(uniqueProperty).Select(group => group.First());
		}

		public static IEnumerable<T> SelectUnique<T>(this IEnumerable<T> list)
		{
			return list.GroupBy(x => x).Select(group => group.First());
		}

		/// <summary>
		/// Determines if contents and size are equal in two Lists of objects.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <param name="compareList"></param>
		/// <returns></returns>
		public static bool ContentsAreEqual<T>(this IList<T> list, IList<T> compareList)
		{

			// This also returns true when both arguments are null.
			if (list == compareList)
			{
				//If both lists are the same - return true.
				return true;
			}

			if (list.Count != compareList.Count)
			{
				//if counts are off - return false.
				return false;
			}

			// Items are compared position by position, so the same items in a different order are
			// not equal.
			for (int i = 0; i < list.Count(); i++)
			{
				if (!(list[i].Equals(compareList[i])))
				{
					//is object contents do not match, return false
					return false;
				}
			}

			return true;
		}

		public static IEnumerable<IEnumerable<T>> Chunk<T>(this IEnumerable<T> input, int chunkSize)
		{
			// This is an iterator, so the check runs when enumeration starts, not when Chunk is
			// called.
			if (chunkSize < 1)
			{
				throw new ArgumentException("chunkSize must be larger than 0", "chunkSize");
			}

			var buffer = new List<T>();
			int bufferCount = 0;
			foreach (var item in input)
			{
				buffer.Add(item);
				if (++bufferCount == chunkSize)
				{
					bufferCount = 0;
					yield return buffer;
					// A fresh buffer is used after each yield so chunks already handed out are
					// never changed. Five items with a size of 2 give [a,b], [c,d], [e].
					buffer = new List<T>();
				}
			}
			// An empty input yields no chunks at all.
			if (buffer.Count > 0)
			{
				yield return buffer;
			}
			yield break;
		}

		/// <summary>
		/// Listen to collection changes and execute a action when a new object is added.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="collection"></param>
		/// <param name="connectAction"></param>
		/// <param name="disconnectAction">always called unless the connect action returns null for that item</param>
		public static void MonitorConnect<T>(this IEnumerable<T> collection, Func<T, object> connectAction, Action<T, object> disconnectAction)
		{
			// When the collection raises CollectionChanged, the handler is what keeps this
			// instance alive. Otherwise the current items are connected once and nothing more
			// happens.
			new CollectionAction<T>(collection, connectAction, disconnectAction).Connect();
		}

		private class CollectionAction<T>
		{
			internal CollectionAction(IEnumerable<T> collection, Func<T, object> connectionAction, Action<T, object> disconnectAction)
			{
				_collection = collection;
				_connectAction = connectionAction;
				_disconnectAction = disconnectAction;
			}

			public void Connect()
			{
				var changes = _collection as System.Collections.Specialized.INotifyCollectionChanged;

				if (changes != null)
				{
					// The handler is subscribed before the initial pass, so changes raised during
					// that pass are seen too; the _entered check stops any item being connected
					// twice.
					changes.CollectionChanged += OnCollectionChanged;
				}

				Connect(_collection);
			}


			private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
			{
				switch (e.Action)
				{
					case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
						// The keys are copied because Disconnect removes entries, and changing a
						// Dictionary while enumerating it throws. Everything known is
						// disconnected, then the current contents are connected again.
						Disconnect(new List<T>(_entered.Keys));
						Connect(_collection);
						return;

					// A move does not change membership.
					case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
						// Do not need to do anything
						return;

					case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
					case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
					case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
						// For Replace, old items are disconnected before new ones are connected,
						// so an item replaced by itself ends up connected.
						if (e.OldItems != null)
						{
							Disconnect(e.OldItems.Cast<T>());
						}

						if (e.NewItems != null)
						{
							Connect(e.NewItems.Cast<T>());
						}
						break;
				}
			}

			private void Connect(IEnumerable<T> items)
			{
				// With no connect action nothing is tracked, and Disconnect then passes null for
				// every item.
				if (_connectAction == null)
				{
					return;
				}

				foreach (T item in items)
				{
					// Items that are equal under T's equality share one entry, so the connect
					// action runs once for them.
					if (!_entered.ContainsKey(item))
					{
						_entered[item] = _connectAction(item);
					}
				}
			}

			private void Disconnect(IEnumerable<T> items)
			{
				foreach (var item in items)
				{
					object connectedObject;
					// Items that were never entered get null as their stored object.
					_entered.TryGetValue(item, out connectedObject);
					if (_disconnectAction != null)
						_disconnectAction(item, connectedObject);
					_entered.Remove(item);
				}
			}

			private readonly IEnumerable<T> _collection;
			private readonly Func<T, object> _connectAction;
			private readonly Action<T, object> _disconnectAction;
			private readonly Dictionary<T, object> _entered = new Dictionary<T,object>();
		}

		/// <summary>
		/// waits until all items meet a certain criteria, or until the list is empty
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="collection"></param>
		/// <param name="predicate"></param>
		/// <returns>return true if all true and the list was not empty</returns>
		public static bool AnyAndAll<T>(this IEnumerable<T> collection, Func<T, bool> predicate)
		{
			// Starts false so an empty sequence gives false. It stops at the first failure, so
			// [t,f,t] never calls the predicate on the third item.
			bool passed = false;
			foreach (var value in collection)
			{
				passed = predicate(value);
				if (!passed)
				{
					break;
				}
			}
			return passed;
		}

		/// <summary>
		/// Return the item with the minimum value given a key selector function.
		/// </summary>
		/// <typeparam name="TSource">Type of sourcecollection</typeparam>
		/// <typeparam name="TKey">Type of key</typeparam>
		/// <param name="source">Source collection</param>
		/// <param name="selector">Key selector</param>
		/// <returns>Item with the minimum value of key</returns>
		public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector) where TKey : IComparable
		{
			using (var sourceIterator = source.GetEnumerator())
			{
				if (!sourceIterator.MoveNext())
				{
					// An empty sequence throws, as Enumerable.Min does.
					throw new InvalidOperationException("Sequence contains no elements");
				}
				var min = sourceIterator.Current;
				var minKey = selector(min);
				while (sourceIterator.MoveNext())
				{
					var candidate = sourceIterator.Current;
					var candidateProjected = selector(candidate);
					// A strict less-than keeps the first of several items with equal keys.
					if (candidateProjected.CompareTo(minKey) < 0)
					{
						min = candidate;
						minKey = candidateProjected;
					}
				}
				return min;
			}
		}

		/// <summary>
		/// Return an item with the maximum value given a key selector function.
		/// </summary>
		/// <typeparam name="TSource">Type of source collection</typeparam>
		/// <typeparam name="TKey">Type of key</typeparam>
		/// <param name="source">Source collection</param>
		/// <param name="selector">Key selector</param>
		/// <returns>Item with maximum key value</returns>
		public static TSource MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector) where TKey : IComparable
		{
			using (var sourceIterator = source.GetEnumerator())
			{
				if (!sourceIterator.MoveNext())
				{
					throw new InvalidOperationException("Sequence contains no elements");
				}
				var max = sourceIterator.Current;
				var maxKey = selector(max);
				while (sourceIterator.MoveNext())
				{
					var candidate = sourceIterator.Current;
					var candidateProjected = selector(candidate);
					// A strict greater-than keeps the first of several items with equal keys.
					if (candidateProjected.CompareTo(maxKey) > 0)
					{
						max = candidate;
						maxKey = candidateProjected;
					}
				}
				return max;
			}
		}

		/// <summary>
		/// Add elements to a dictionary
		/// </summary>
		/// <typeparam name="TKey"></typeparam>
		/// <typeparam name="TValue"></typeparam>
		/// <param name="target"></param>
		/// <param name="source"></param>
		public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> source)
		{
			foreach (var item in source)
			{
				// Add throws on a key already present; pairs added before that stay in the target.
				target.Add(item);
			}
		}

		/// <summary>
		/// Given an enumeration of nullable values, return all values
		/// </summary>
		/// <typeparam name="T">Struct type</typeparam>
		/// <param name="source">Source enumeration</param>
		/// <returns>The enumeration without the null values</returns>
		public static IEnumerable<T> Values<T>(this IEnumerable<T?> source) where T : struct
		{
			return source.Where(x => x.HasValue).Select(x => x.GetValueOrDefault());
		}

		public static System.Collections.ObjectModel.ObservableCollection<T> DeepClone<T>(this System.Collections.ObjectModel.ObservableCollection<T> collection) where T : ICloneable
		{   
			// Null items stay null. How deep each copy goes is up to T.Clone, whose result must be
			// a T or the cast throws.
			return new System.Collections.ObjectModel.ObservableCollection<T>(collection.Select((x => x == null ? default(T) : (T)x.Clone())));
		}

		public static List<T> DeepClone<T>(this IList<T> collection) where T : ICloneable
		{
			List<T> clone = new List<T>(collection.Count);

			foreach (var item in collection)
			{
				clone.Add(item == null ? default(T) : (T)item.Clone());
			}

			return clone;
		}

		public static HashSet<T> DeepClone<T>(this HashSet<T> collection) where T : ICloneable
		{
			// The source comparer is kept so the clone uses the same equality; clones that compare
			// equal collapse into one entry.
			HashSet<T> clone = collection.Comparer != null ? new HashSet<T>(collection.Comparer) : new HashSet<T>();

			foreach (var item in collection)
			{
				clone.Add(item == null ? default(T) : (T)item.Clone());
			}

			return clone;
		}

		public static Dictionary<TKey, TValue> DeepClone<TKey, TValue>(this IDictionary<TKey, TValue> collection) where TValue : ICloneable
		{
			// Only a concrete Dictionary exposes its comparer; any other IDictionary gets the
			// default. Keys are shared with the source, not cloned.
			var dict = collection as Dictionary<TKey, TValue>;

			Dictionary<TKey, TValue> clone = dict != null ? new Dictionary<TKey, TValue>(collection.Count, dict.Comparer) : new Dictionary<TKey, TValue>(collection.Count);

			foreach (var item in collection)
			{
				clone.Add(item.Key, item.Value == null ? default(TValue) : (TValue)item.Value.Clone());
			}

			return clone;
		}

		/// <summary>
		/// Given two lists return what must be removed from oldList and what must be added to new list.
		/// </summary>
		/// <typeparam name="T">Type of the lists</typeparam>
		/// <param name="oldList">List whose contents we wish to diff.</param>
		/// <param name="newList">New list in entirety</param>
		/// <param name="equalityComparer">Comparer to use</param>
		/// <returns>List of removed and/or added.</returns>
		public static ListDifferences<T> ListDiff<T>(IEnumerable<T> oldList, IEnumerable<T> newList, IEqualityComparer<T> equalityComparer = null)
		{
			if (oldList == null)
			{
				throw new ArgumentNullException("oldList");
			}
			if (newList == null)
			{
				throw new ArgumentNullException("newList");
			}
			if (equalityComparer == null)
			{
				equalityComparer = EqualityComparer<T>.Default;
			}

			// Except works on sets, so duplicates and counts are ignored: old [a,a] and new [a]
			// show no change.
			var changes = new ListDifferences<T>(
				newList.Except(oldList, equalityComparer).ToList(),		//	Added
				oldList.Except(newList, equalityComparer).ToList());	//	Removed
			// Callers get null rather than two empty lists when nothing changed, and must check
			// for null.
			if (!changes.Added.Any() && !changes.Removed.Any())
			{
				//	There are no changes so we don't need all the baggage of the ListDifferences object
				return null;
			}


			return changes;
		}

		/// <summary>
		/// Compare two lists to see if they match
		/// </summary>
		/// <typeparam name="T">Type of lists</typeparam>
		/// <param name="list1">List one</param>
		/// <param name="list2">List two</param>
		/// <param name="equalityComparer">Comparer to use</param>
		/// <returns>True if match</returns>
		public static bool ListsMatch<T>(IEnumerable<T> list1, IEnumerable<T> list2, IEqualityComparer<T> equalityComparer = null)
		{
			//	Get the simple condidtions out of the way
			if (list1 == null || list2 == null)
			{
				//	They could only be equal if both are null
				return list1 == null && list2 == null;
			}
			//	If the lists are the same object, then they are the same
			if (ReferenceEquals(list1, list2))
			{
				return true;
			}

			//	A quick comparison of sizes, if they are supported
			int? list1Count = QuickLengthOfEnumerable(list1);
			int? list2Count = QuickLengthOfEnumerable(list2);
			// Sizes are compared only when both sides are ICollection<T>; counts of 3 and 4 return
			// false without enumerating.
			if (list1Count.HasValue && list2Count.HasValue)
			{
				if (list1Count.GetValueOrDefault() != list2Count.GetValueOrDefault())
				{
					return false;
				}
			}

			//	Ok, so we have to do the enumeration, let's set up out comparer.
			if (equalityComparer == null)
			{
				equalityComparer = EqualityComparer<T>.Default;
			}

			var list1Enumeration = list1.GetEnumerator();
			var list2Enumeration = list2.GetEnumerator();
			// Order matters: the same items in a different order do not match.
			while (list1Enumeration.MoveNext())
			{	//	Enumerations should be same size
				//	Only get here if list2 is still enumerating
				if (!list2Enumeration.MoveNext() || !equalityComparer.Equals(list1Enumeration.Current, list2Enumeration.Current))
				{	//	Items don't match
					return false;
				}
			}
			//	Only get here if both enumerations are complete
			//	Check we didn't have to move on another step to get here
			return !list2Enumeration.MoveNext();
		}

		private static int? QuickLengthOfEnumerable<T>(IEnumerable<T> list)
		{
			// Arrays and List<T> qualify; lazy sequences return null and have to be enumerated.
			var countableList = list as ICollection<T>;
			if (countableList != null)
			{	//	Simply (and quickly) present the count of the list
				return countableList.Count;
			}

			//	Otherwise no quick count
			return null;
		}

		/// <summary>
		/// Extension method to determine if a list is either null or empty.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <returns></returns>
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> list)
		{
			// Any() starts an enumeration, which matters for sequences that can only be read once.
			return list == null || list.Any() == false;
		}

		public static T AddWithPassThrough<T>(this ICollection<T> collection, T item)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}
			collection.Add(item);
			// Returns the same item so it can be created, added and used in one expression.
			return item;
		}
    }
}
