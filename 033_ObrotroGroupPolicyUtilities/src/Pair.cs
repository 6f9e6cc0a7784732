/*
 * Immutable pair of two values that compares and hashes by both components, using the default
 * equality comparers.
 */
using System.Collections.Generic;

namespace Obrotro.GroupPolicy.Utilities
{
    public struct Pair<TFirst, TSecond>
    {
        public Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }

        public TFirst First { get; }

        public TSecond Second { get; }

        #region Equality

        public override bool Equals(object obj)
        {
            // A null, or an object of any other type, including a Pair with different type
            // arguments, compares unequal.
            return obj is Pair<TFirst, TSecond> && Equals((Pair<TFirst, TSecond>)obj);
        }

        public bool Equals(Pair<TFirst, TSecond> pair)
        {
            return EqualityComparer<TFirst>.Default.Equals(First, pair.First) &&
                   EqualityComparer<TSecond>.Default.Equals(Second, pair.Second);
        }

        /// <summary>
        /// The XOR lets different pairs collide: for ints, Pair(1, 1) and Pair(2, 2) both hash to
        /// 0, and pairs with swapped components hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // Uses the default comparers, so a null First or Second is hashed just as Equals
            // accepts it.
            return EqualityComparer<TFirst>.Default.GetHashCode(First) ^ EqualityComparer<TSecond>.Default.GetHashCode(Second);
        }

        public static bool operator ==(Pair<TFirst, TSecond> left, Pair<TFirst, TSecond> right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Pair<TFirst, TSecond> left, Pair<TFirst, TSecond> right)
        {
            return !left.Equals(right);
        }

        #endregion
    }
}
