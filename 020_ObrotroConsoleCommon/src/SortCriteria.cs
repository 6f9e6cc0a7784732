/*
 * Holds a fixed pair of a property name and a sort direction. Clone returns a shallow copy that
 * shares the same property string.
 */
using System;
using System.ComponentModel;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// A simple data container that represents a sort criteria.
    /// </summary>
    public sealed class SortCriteria : ICloneable
    {
        public SortCriteria(string property, ListSortDirection direction)
        {
            Property = property;
            SortDirection = direction;
        }

        /// <summary>
        /// Not checked for null or empty.
        /// </summary>
        public string Property { get; private set; } 

        public ListSortDirection SortDirection { get; private set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
