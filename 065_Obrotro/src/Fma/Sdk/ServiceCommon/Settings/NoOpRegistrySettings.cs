namespace Obrotro.Fma.Sdk.ServiceCommon.Settings
{
    using System;
    using System.Globalization;
    using Obrotro.Fma.Sdk.Utilities;

    /// <summary>
    /// Holds the configurations for no-op registration
    /// </summary>
    public sealed class NoOpRegistrySettings : IServiceRegistrySettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NoOpRegistrySettings"/> class.
        /// </summary>
        public NoOpRegistrySettings()
            : this(null, string.Empty, 5, true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NoOpRegistrySettings"/> class.
        /// </summary>
        /// <param name="uri">The url for the registry.</param>
        /// <param name="ttl">The time to live in minutes.</param>
        /// <param name="enabled">if set to <c>true</c> [enabled].</param>
        public NoOpRegistrySettings(Uri uri, string storeName, int ttl, bool enabled)
        {
            // No argument is validated, so Uri may be null and StoreName may be null or empty.
            this.StoreName = storeName;
            this.Uri = uri;
            this.Enabled = enabled;
            this.TtlInMinutes = ttl;
        }

        /// <inheritdoc/>
        public bool Enabled { get; private set; }

        /// <inheritdoc/>
        public Uri Uri { get;  }

        /// <inheritdoc/>
        public string StoreName { get; }

        /// <inheritdoc/>
        public int TtlInMinutes { get; private set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return "no-op";
            }
        }

        /// <summary>
        /// Parses the specified connection string and returns instance of <see cref="NoOpRegistrySettings"/>.
        /// </summary>
        /// <param name="str">Connection string</param>
        /// <returns>Instance of <see cref="NoOpRegistrySettings"/></returns>
        public static IServiceRegistrySettings Parse(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentNullException(nameof(str));
            }

            // Defaults apply when a key is absent: empty store, a TTL of 5, disabled, no uri.
            // Parse starts disabled although the parameterless constructor starts enabled.
            var store = string.Empty;
            var ttl = 5;
            var enabled = false;
            var uri = default(Uri);
            var split = str.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var keyValPair in split)
            {
                var pairParts = keyValPair.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (pairParts.Length == 2)
                {
                    if (pairParts[0].Equals("store", StringComparison.OrdinalIgnoreCase))
                    {
                        store = pairParts[1];
                    }
                    else if (pairParts[0].Equals("ttl", StringComparison.OrdinalIgnoreCase))
                    {
                        // A non-numeric ttl throws FormatException; values are not range-checked,
                        // so zero or negative TTLs pass through.
                        ttl = int.Parse(pairParts[1], CultureInfo.InvariantCulture);
                    }
                    else if (pairParts[0].Equals("enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        // bool.Parse accepts only "true" or "false" in any case; "1" or "yes"
                        // throws.
                        enabled = bool.Parse(pairParts[1]);
                    }
                    else if (pairParts[0].Equals("url", StringComparison.OrdinalIgnoreCase) ||
                             pairParts[0].Equals("uri", StringComparison.OrdinalIgnoreCase))
                    {
                        uri = new Uri(pairParts[1]);
                    }
                }
            }

            return new NoOpRegistrySettings(uri, store, ttl, enabled);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            var output = string.Format(
                CultureInfo.InvariantCulture,
                "Uri:{0}, Store:{1}, TTL:{2}, Enabled:{3}",
                this.Uri,
                this.StoreName,
                this.TtlInMinutes,
                this.Enabled);

            return output;
        }
    }
}
