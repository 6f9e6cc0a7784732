/*
 * Combines two virtual site providers. Each query goes to the primary first. When the primary
 * returns null or an empty collection, the provider logs an error through Splunk and returns the
 * fallback's answer unchanged, even if that answer is empty as well. Change events from both inner
 * providers are raised again as this provider's own event, with this object as sender, so
 * subscribers see a single source.
 */
namespace Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Obrotro.Diagnostics.Tracing;

    /// <summary>
    /// Uses a primary virtual site provider to get the virtual sites but falls back to the secondary if the primary
    /// fails to retrieve any virtual sites.
    /// </summary>
    public sealed class FallbackVirtualSiteProvider : IVirtualSiteProvider
    {
        private readonly string _serviceName;
        private readonly IVirtualSiteProvider _primaryProvider;
        private readonly IVirtualSiteProvider _fallbackProvider;

        public FallbackVirtualSiteProvider(string serviceName, IVirtualSiteProvider primaryProvider, IVirtualSiteProvider fallbackProvider)
        {
            this._serviceName = serviceName;
            this._primaryProvider = primaryProvider ?? throw new ArgumentNullException(nameof(primaryProvider));
            this._fallbackProvider = fallbackProvider ?? throw new ArgumentNullException(nameof(fallbackProvider));
            // Both inner providers are subscribed, so changes from the fallback are forwarded even
            // while the primary is the one answering queries.
            this._primaryProvider.VirtualSitesChanged += this.OnInnerVirtualSitesChanged;
            this._fallbackProvider.VirtualSitesChanged += this.OnInnerVirtualSitesChanged;
        }

        public event EventHandler<VirtualSiteProviderEventArgs> VirtualSitesChanged;

        private void OnInnerVirtualSitesChanged(object sender, VirtualSiteProviderEventArgs e)
        {
            this.VirtualSitesChanged?.Invoke(this, e);
        }

        public IReadOnlyCollection<IVirtualSiteDescriptor> VirtualSites()
        {
            var result = this._primaryProvider.VirtualSites();
            // A null result counts the same as an empty one; for example, a primary returning zero
            // sites defers to the fallback.
            if (result != null && result.Count > 0)
            {
                return result;
            }

            var traceContext = new TC();
            traceContext.Add("*Event");
            traceContext.Add("ServiceName", this._serviceName);
            // At this point the count is zero or the result is null, so the logged value is "0" in
            // both cases.
            traceContext.Add("NumberOfVirtualSites", result?.Count.ToString(CultureInfo.CurrentCulture) ?? "0");
            Splunk.TraceError(traceContext, "Failed to get virtual sites from primary Provider. Switch to fallback");

            return this._fallbackProvider.VirtualSites();
        }

        public IReadOnlyCollection<string> VirtualSiteIds(string svcName)
        {
            // Follows the same primary-then-fallback rule as VirtualSites for the given service
            // name, which is also the name that gets logged.
            var result = this._primaryProvider.VirtualSiteIds(svcName);
            if (result != null && result.Count > 0)
            {
                return result;
            }

            var traceContext = new TC();
            traceContext.Add("*Event");
            traceContext.Add("ServiceName", svcName);
            traceContext.Add("NumberOfVirtualSites", result?.Count.ToString(CultureInfo.CurrentCulture) ?? "0");
            Splunk.TraceError(traceContext, "Failed to get virtual sites from primary Provider. Switch to fallback");

            return this._fallbackProvider.VirtualSiteIds(svcName);
        }
    }
}
