using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obrotro.Fma.Sdk.Utilities.Logging;
using System.Globalization;

namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// Helper extension class for copying like-named properties from one object to another.
    /// </summary>
    /// <remarks>
    /// This entire class is a work-around to the inability of AutoMapper to use (string or object) dictionaries.
    /// If AutoMapper at some point adds this capability, this class should be removed and its usages then replaced
    /// via call(s) to AutoMapper.
    /// Addresses: https://github.com/AutoMapper/AutoMapper/issues/520
    /// </remarks>
    public static class PropertyCopyHelper
    {
        /// <summary>
        /// Uses reflection to copy values from the source to the target.
        /// The number of properties that were copied is returned.
        /// </summary>
        /// <param name="target">the target object to copy properties to</param>
        /// <param name="source">the source object to retrieve properties from</param>
        /// <returns>the count of the number of properties copied</returns>
        public static int PropertyCopy(this object target, object source)
        {
            int numberOfPropertyCopies = 0;
            PropertyInfo[] targetProperties = target.GetType().GetProperties();
            PropertyInfo[] sourceProperties = source.GetType().GetProperties();

            for (int i = 0; i < sourceProperties.Length; i++)
            {
                PropertyInfo sourceProperty = sourceProperties[i];
                // Names are matched by ordinal, case-sensitive comparison. Types are not checked,
                // so a same-named property of an incompatible type makes SetValue throw.
                PropertyInfo targetProperty = targetProperties.FirstOrDefault(prop => prop.Name == sourceProperty.Name);
                if (null != targetProperty)
                {
                    // A read-only target property, or a write-only source property, throws here.
                    // Any copies already made are not rolled back.
                    targetProperty.SetValue(target, sourceProperty.GetValue(source, null), null);
                    numberOfPropertyCopies++;
                }
            }

            return numberOfPropertyCopies;
        }

        /// <summary>
        /// Uses reflection to copy values from the source to the target.
        /// The number of properties that were copied is returned.
        /// </summary>
        /// <param name="target">the target object to copy properties to</param>
        /// <param name="source">the source object to retrieve properties from</param>
        /// <returns>the count of the number of properties copied</returns>
        public static int PropertyCopy(this object target, Dictionary<string, string> source)
        {
            int numberOfPropertyCopies = 0;
            PropertyInfo[] targetProperties = target.GetType().GetProperties();

            try
            {
                foreach (var item in source)
                {
                    // Keys that do not match a property name are ignored and are not counted.
                    PropertyInfo targetProperty = targetProperties.FirstOrDefault(prop => prop.Name == item.Key);
                    if (null != targetProperty)
                    {
                        // Each string is converted with the invariant culture. FormatException and
                        // OverflowException are not caught and will propagate to the caller.
                        targetProperty.SetValue(target, Convert.ChangeType(item.Value, targetProperty.PropertyType, CultureInfo.InvariantCulture), null);
                        numberOfPropertyCopies++;
                    }
                }
            }
            catch (InvalidCastException ex)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Failed to convert config setting properly.", ex.Message);
                // -1 tells the caller the conversion failed, which a zero-copy success cannot be
                // confused with.
                return -1;
            }

            return numberOfPropertyCopies;
        }
    }
}
