namespace Obrotro.Cam.ImageAnalysis.Internal
{
    using System;
    using System.Globalization;
    using System.Management;

    /// <summary>
    /// Defines extension methods for <see cref="ManagementObject"/>.
    /// </summary>
    internal static class ManagementObjectExtensions
    {
        /// <summary>
        /// Gets the property value as a long integer.
        /// </summary>
        /// <param name="managementObject">The management object whose property will be retrieved.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="defaultValue">The default value for when the property is null.</param>
        /// <returns>The property value as a long integer.</returns>
        public static long GetLongProperty(this ManagementObject managementObject, string propertyName, long defaultValue = 0L)
        {
            var property = managementObject[propertyName];
            // Values are converted with the invariant culture, so numeric strings parse the same
            // on every machine locale; a value that does not fit in a long throws instead of
            // falling back to the default.
            return property == null ? defaultValue : Convert.ToInt64(property, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the property value as a string.
        /// </summary>
        /// <param name="managementObject">The management object whose property will be retrieved.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="defaultValue">The default value for when the property is null.</param>
        /// <returns>The property value as a string.</returns>
        public static string GetStringProperty(this ManagementObject managementObject, string propertyName, string defaultValue = null)
        {
            var property = managementObject[propertyName];
            // Only null maps to the default; an empty string is returned as is.
            return property == null ? defaultValue : Convert.ToString(property, CultureInfo.InvariantCulture);
        }
    }
}
