namespace Obrotro.Cam.ImageAnalysis.DataLoaders
{
    using System.Collections.Generic;
    using System.Linq;
    using Obrotro.Cam.ImageAnalysis.Data;
    using Obrotro.Cam.ImageAnalysis.DataLoaders.Capabilities;

    /// <summary>
    /// Retrieves product capabilities.
    /// </summary>
    internal sealed class CapabilitiesLoader : Loader<IEnumerable<ICapability>>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CapabilitiesLoader"/> class.
        /// </summary>
        /// <param name="settings">The image analyzer runtime settings.</param>
        public CapabilitiesLoader(IImageAnalyzerSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// Executes this loader.
        /// </summary>
        /// <returns>The loaded data.</returns>
        public override IEnumerable<ICapability> Execute()
        {
            // Sorted by key with the default string comparer, giving a stable order independent of
            // provider order; equal keys from different providers keep provider order because the
            // sort is stable.
            return ExecuteInternal().Select(x => new {Key = x.Key, Value = x}).OrderBy(x => x.Key).Select(x => x.Value);
        }

        /// <summary>
        /// Executes this loader.
        /// </summary>
        /// <returns>The loaded data.</returns>
        private static IEnumerable<ICapability> ExecuteInternal()
        {
            // Flattens all provider results into one sequence; evaluation is deferred until the
            // caller enumerates, so provider failures surface then.
            return GetProviders().SelectMany(provider => provider.GetCapabilities(), (provider, capability) => capability);
        }
        
        /// <summary>
        /// Gets the capability providers.
        /// </summary>
        /// <returns>The capability providers.</returns>
        private static IEnumerable<ICapabilitiesProvider> GetProviders()
        {
            // Providers are created anew on every enumeration.
            yield return new AppVCapabilitiesProvider();
            yield return new StoreFrontCapabilitiesProvider();
            yield return new WebInterfaceCapabilitiesProvider();
            yield return new XenAppCapabilitiesProvider();
            yield return new RalveVanBrokerCapabilitiesProvider();
            yield return new RalveVanMcsCapabilitiesProvider();
            yield return new RalveVanVdaCapabilitiesProvider();
        }
    }
}
