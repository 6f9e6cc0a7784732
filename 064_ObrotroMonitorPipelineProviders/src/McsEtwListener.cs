/*
 * Configures an ETW listener for one event source. The constructor hands the base class the
 * payload mappings, the log channel path and an XPath filter on a provider Guid. The version check
 * rejects any event whose version differs from the version in its mapping and reports the failure
 * by event name.
 */
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.Pipeline.Payloads;
using System;

namespace Obrotro.Monitor.Pipeline.Providers
{
    public class McsEtwListener : EtwListener
    {
        /// <summary>
        /// XPath query passed to the base constructor. It selects events by the Guid attribute of
        /// System/Provider.
        /// </summary>
        private const string XPathQueryString = "*[System/Provider/@Guid=\"{CD220B38-A589-41EA-83FF-B759829E4B6E}\"]";
        private const string ManifestLogPath = "Obrotro-RalveVan-MCSMonitor/Operational";

        public McsEtwListener(IVirtualSiteFeatureCheck virtualSiteFeatureCheck) : base(CreateMappings(), ManifestLogPath, XPathQueryString, virtualSiteFeatureCheck)
        {
        }

        /// <summary>
        /// Only an exact match passes. With a mapping version of 1, an event of version 2 or 0 is
        /// rejected and reported; it is never read with the older factory.
        /// </summary>
        protected override bool IsVersionCompatible(int argOpEventVersion, OpEventVersionInfo opEvent)
        {
            if (argOpEventVersion != opEvent.Version)
            {
                TypeResolver<IMonitorEvents>.Instance.RaiseMcsOperationalEventVersionFailure(opEvent.Name);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Static because it is called inside the constructor's base(...) initializer, where
        /// instance members are not yet available.
        /// </summary>
        public static OpEventVersionInfo[] CreateMappings()
        {
            // Each entry carries its own name, so the name tells which
            // factory builds the payload.
            return new[] {
                new OpEventVersionInfo("McsCatalogImageUpdatedPayload", 1, McsCatalogImageUpdatedPayload.FromEvent),
                new OpEventVersionInfo("McsMachineImageUpdatedPayload", 1, McsMachineImageUpdatedPayload.FromEvent)
            };
        }
    }
}
