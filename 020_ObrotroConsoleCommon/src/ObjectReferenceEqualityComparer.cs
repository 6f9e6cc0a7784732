using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Obrotro.Console.Common {
    /// <summary>
    /// Implements <see cref="IEqualityComparer{T}"/> so as to compare object references (just like
    /// those comparisons made by the <c>==</c> operator)
    /// </summary>
    /// <typeparam name="T">The type of object to be compared</typeparam>
    public class ObjectReferenceEqualityComparer<T> : EqualityComparer<T>
    {
        /// <summary>
        /// Get the single instance of <see cref="ObjectReferenceEqualityComparer{T}"/>
        /// </summary>
        public static ObjectReferenceEqualityComparer<T> Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// See <see cref="EqualityComparer{T}.Equals(T,T)"/>
        /// </summary>
        public override bool Equals (T x, T y)
        {
            // Casting to object forces a reference comparison and bypasses any Equals or ==
            // defined by T. For a value type T, each argument is boxed separately, so the result
            // is false.
            return (object)x == (object)y;
        }

        /// <summary>
        /// See <see cref="EqualityComparer{T}.GetHashCode(T)"/>
        /// </summary>
        public override int GetHashCode (T obj)
        {
            // Ignores any overridden GetHashCode so hashing agrees with reference equality. Null
            // gives 0.
            return RuntimeHelpers.GetHashCode(obj);
        }

        #region Fields

        private static readonly ObjectReferenceEqualityComparer<T> _instance
            = new ObjectReferenceEqualityComparer<T>();

        #endregion
    }

    /// <summary>
    /// Non-generic version of <see cref="ObjectReferenceEqualityComparer{T}"/>
    /// </summary>
    public class ObjectReferenceEqualityComparer
        : ObjectReferenceEqualityComparer<object>
    {
        /// <summary>
        /// Get the single instance of <see cref="ObjectReferenceEqualityComparer"/>
        /// </summary>
        public new static ObjectReferenceEqualityComparer Instance
        {
            // Hides the generic Instance so the non-generic type returns its own singleton.
            get { return _instance; }
        }

        #region Fields

        private static readonly ObjectReferenceEqualityComparer _instance
            = new ObjectReferenceEqualityComparer();

        #endregion
    }
}
