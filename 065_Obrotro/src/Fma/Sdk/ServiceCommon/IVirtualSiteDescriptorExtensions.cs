/*
 * Answers a virtual site's cloud configuration request by throwing, with the site's id in the
 * message, and never returns a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Provides extension methods to the IVirtualSiteDescriptor interface.
    /// </summary>
    public static class IVirtualSiteDescriptorExtensions
    {
        public static IDictionary<string, object> GetCloudConfiguration(this IVirtualSiteDescriptor virtualSiteDescriptor)
        {
            // The site id is read to build the message, so a null descriptor throws
            // NullReferenceException instead of NotImplementedException.
            throw new NotImplementedException(
                string.Format(CultureInfo.InvariantCulture, "Unexpected GetCloudConfiguration call for {0}", virtualSiteDescriptor.VirtualSiteId));
        }
    }
}
