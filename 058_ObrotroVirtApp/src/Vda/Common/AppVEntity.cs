using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// AppVEntity
    /// defines all common properties of AppV Apps, packages, sequencer etc
    /// </summary>
    [CLSCompliant(true)]
    public class AppVEntity
    {
        /// <summary>
        /// Gets or sets the optional meta data
        /// </summary>
        public List<KeyValuePair<string, string>> OptionalMetadata { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppVEntity" /> class.
        /// </summary>
        public AppVEntity()
        {
            // Starts with an empty list so GetMetaValue and the metadata setters never see a null
            // list from a fresh instance.
            OptionalMetadata = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// This Method gets Value for given key within App V entity
        /// </summary>
        /// <param name="key">meta key</param>
        /// <returns>metavalue</returns>
        public string GetMetaValue(string key)
        {
            // SingleOrDefault throws if two entries share the key, ignoring case, so the list must
            // hold at most one entry per key.
            var metaValue = OptionalMetadata.SingleOrDefault(exists => exists.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            // A missing key yields the default pair, which is mapped to an empty string. An entry
            // whose key is null and value is null would also read as missing.
            return metaValue.Equals(new KeyValuePair<string, string>()) ? "" : metaValue.Value;
        }
    }
}
