/*
 * Stores named values of any type in a dictionary whose keys ignore case, so Size and size name
 * one entry.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.GroupPolicy.Utilities
{
    public sealed class PlainPropertyBag
    {
        public Dictionary<string, object> Properties { get; private set; }

        public PlainPropertyBag()
        {
            Properties = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        }

        public void Set<T>(string name, T value)
        {
            if (Properties.ContainsKey(name))
            {
                Properties[name] = value;
            }
            else
            {
                Properties.Add(name, value);
            }
        }

        /// <summary>
        /// A missing name yields default(T); a stored value of another type throws
        /// InvalidCastException on the cast.
        /// </summary>
        public T Get<T>(string name)
        {
            return (T)(Properties.ContainsKey(name) ? Properties[name] : default(T));
        }

        public void Clear()
        {
            Properties.Clear();
        }
    }
}
