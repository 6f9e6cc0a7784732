using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obrotro.Console.Common.Attributes;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Holds extension methods for enum types.
    /// </summary>
    public static class EnumExtensions
    {
        #region Public Methods

        /// <summary>
        /// Returns the value of an enum - strongly typed so there's no reverse cast required when you use this
        /// </summary>
        /// <typeparam name="T">The enum type</typeparam>
        /// <param name="filterUnknownValues">
        /// Whether to rule out the value annotated with UnknownValueAttribute in the collection or not
        /// </param>
        /// <returns>The values of the enum</returns>
        public static IEnumerable<T> GetTypedValues<T>(bool filterUnknownValues = false)
        {
            // T must be an enum type, or Enum.GetValues throws.
            IEnumerable<T> source = (IEnumerable<T>)Enum.GetValues(typeof(T));
            if (filterUnknownValues)
            {
                // The filter is deferred and runs again on every enumeration. Values are matched
                // by the name ToString returns, so aliases of one number follow that name.
                source = source.Where(enumValue => typeof(T).GetMember(enumValue.ToString()).Any(
                                            memberInfo =>
                                            (Attribute.GetCustomAttribute(memberInfo, typeof(UnknownValueAttribute))
                                             == null)));
            }
            return source;
        }

        /// <summary>
        /// Check if the enum value has annotate the Attribute "UnknownValueAttribute"
        /// </summary>
        /// <param name="value">
        /// Enum value to check
        /// </param>
        /// <returns>True if the enum value has annotated the attribute, false otherwise</returns>
        public static bool IsUnknownValue(this Enum value)
        {
            // A combined flags value such as "A, B" matches no member name, so it gives false.
            return value.GetType().GetMember(value.ToString()).Any(
                memberInfo => (Attribute.GetCustomAttribute(memberInfo, typeof(UnknownValueAttribute)) != null));
        }

        #endregion Public Methods
    }
}
