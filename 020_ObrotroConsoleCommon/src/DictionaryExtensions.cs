using System;
using System.Collections.Generic;

namespace Obrotro.Console.Common {

    /// <summary>
    /// Defines a collection of methods that are commonly useful on <see cref="IDictionary{TKey,TValue}"/> instances.
    /// </summary>
    public static class DictionaryExtensions {

        /// <summary>
        /// Gets a value from the dictionary, possibly returning <paramref name="defaultValue"/> if
        /// <paramref name="key"/> is <b>not</b> found.
        /// </summary>
        /// <remarks>
        /// Unlike the standard .net methods, this does does not throw an exception if the
        /// key is not found - it simply returns the default value provided for that circumstance.<br/>
        /// e.g. <c>activeFilter.GetValue("chartheight", 50)</c>
        /// </remarks>
        /// <typeparam name="TKey">
        /// The type of key used in the dictionary
        /// </typeparam>
        /// <typeparam name="TValue">
        /// The type of value that the dictionary will contain
        /// </typeparam>
        /// <param name="source">
        /// The dictionary from which we want to retrieve a value
        /// </param>
        /// <param name="key">
        /// The key of the value we want to retrieve
        /// </param>
        /// <param name="defaultValue">
        /// The value to be returned from this method if <paramref name="key"/> not found
        /// within <paramref name="source"/>
        /// </param>
        /// <returns>
        /// The corresponding value to <paramref name="key"/> within <paramref name="source"/> or
        /// <paramref name="defaultValue"/> if <paramref name="key"/> not found within 
        /// <paramref name="source"/>
        /// </returns>
        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key, TValue defaultValue) {
            TValue value;
            // Unlike GetWithInit, there is no null check; a null source fails with
            // NullReferenceException.
            return source.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Gets the value from <paramref name="dictionary"/> based on the provided key argument. If the key is not found in 
        /// <paramref name="dictionary"/>, then the value provided by the func <paramref name="initValue"/> is added to the dictionary
        /// and the value is returned.
        /// </summary>
        /// <remarks>
        /// This method has the semantics of class HashTable.
        /// </remarks>
        /// <exception cref="ArgumentNullException">When either of the arguments (dictionary, initValue) are null.</exception>
        public static TValue GetWithInit<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> initValue) {
            if (dictionary == null) {
                throw new ArgumentNullException("dictionary");
            }

            if (initValue == null) {
                throw new ArgumentNullException("initValue");
            }

            TValue value;

            if (!dictionary.TryGetValue(key, out value)) {
                // initValue is called only on a miss, so its cost is paid once per key. If it
                // throws, nothing is added.
                value = initValue();
                // The value is stored so later calls return the same instance.
                dictionary.Add(key, value);
            }

            return value;
        }
    }
}
