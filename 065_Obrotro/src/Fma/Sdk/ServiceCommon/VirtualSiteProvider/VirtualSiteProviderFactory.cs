/*
 * Defines the event arguments that carry a provider's site list after a change, and a factory that
 * builds an IVirtualSiteProvider from a provider type. The type is either passed in or read from
 * ServiceSettings. Only the Hklm type is handled, and any other value throws ArgumentException, so
 * each new provider type needs its own case in the switch.
 */
namespace Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider
{
    using System;
    using System.Collections.Generic;
    using Settings;
    using Utilities;

    public sealed class VirtualSiteProviderEventArgs : EventArgs
    {
        public VirtualSiteProviderEventArgs(IReadOnlyCollection<IVirtualSiteDescriptor> virtualSites)
        {
            VirtualSites = virtualSites;
        }

        /// <summary>
        /// The site list that the provider holds after the change.
        /// </summary>
        public IReadOnlyCollection<IVirtualSiteDescriptor> VirtualSites { get; }
    }

    public static class VirtualSiteProviderFactory
    {
        public static IVirtualSiteProvider Create(string serviceName)
        {
            return Create(serviceName, ServiceSettings.Instance.VirtualSiteProviderType);
        }

        public static IVirtualSiteProvider Create(string serviceName, VirtualSiteProviderType virtualSiteProviderType)
        {
            IVirtualSiteProvider svModule = null;
            switch (virtualSiteProviderType)
            {
                case VirtualSiteProviderType.Hklm:
                    svModule = new HklmVirtualSiteProvider();
                    break;

                default:
                    throw new ArgumentException("A valid VirtualSiteProviderType must be provided");
            }

            return svModule;
        }
    }
}
