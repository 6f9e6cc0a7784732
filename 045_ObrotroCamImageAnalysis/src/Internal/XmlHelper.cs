namespace Obrotro.Cam.ImageAnalysis.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Contains utility methods for XML.
    /// </summary>
    internal static class XmlHelper
    {
        /// <summary>
        /// Gets the value of the specified child element.
        /// </summary>
        /// <param name="element">The element whose child's value is requested.</param>
        /// <param name="childName">The name of the child elemnt.</param>
        /// <param name="throwIfNotFound">Specifies whether to throw an exception if the child element or its value is not found.</param>
        /// <returns>The value of the child element.</returns>
        public static string GetChildElementValue(XElement element, string childName, bool throwIfNotFound = true)
        {
            var childElement = element.Element(childName);
            if (childElement == null)
            {
                if (throwIfNotFound)
                {
                    throw new InvalidOperationException();
                }
                
                return null;
            }

            var value = childElement.Value;
            // A child that exists but is empty counts as missing when throwing is requested;
            // otherwise the empty string is returned, not null.
            if (string.IsNullOrEmpty(value) && throwIfNotFound)
            {
                throw new InvalidOperationException();
            }

            return value;
        }

        /// <summary>
        /// Gets the value of the first child element that exists and has a value.
        /// </summary>
        /// <param name="element">The element whose child's value is requested.</param>
        /// <param name="childNames">The names of the child elements, sorted by precedence.</param>
        /// <param name="throwIfNotFound">Specifies whether to throw an exception if the child element or its value is not found.</param>
        /// <returns>The value of the first child element that exists and has a value.</returns>
        public static string GetChildElementValue(XElement element, IEnumerable<string> childNames, bool throwIfNotFound = true)
        {
            // Names are tried in order and the first non-empty value wins; for example, a present
            // "UpgradeCode" shadows the architecture-specific name after it.
            var result = childNames.Select(x => GetChildElementValue(element, x, false)).FirstOrDefault(x => !string.IsNullOrEmpty(x));
            if (string.IsNullOrEmpty(result) && throwIfNotFound)
            {
                throw new InvalidOperationException();
            }

            return result;
        }
    }
}
