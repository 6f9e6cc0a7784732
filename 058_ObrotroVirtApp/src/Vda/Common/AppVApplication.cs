using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// AppVApplication
    /// defines all properties of sequenced App V App
    /// </summary>
    [CLSCompliant(true)]
    public class AppVApplication : AppVEntity
    {
        public const string VersionConstant = "Version";
        public const string IsPublishedToUserConstant = "IsPublishedToUser";
        public const string UserPendingConstant = "UserPending";
        public const string InUseConstant = "InUse";
        public const string InUseByCurrentUserConstant = "InUseByCurrentUser";
        public const string RawApplicationStartDetailMetaKey = "RawASD";

        /// <summary>
        /// Upper-casing both GUIDs before hashing keeps the hash consistent with Equals, which
        /// compares them ignoring case. A null GUID adds zero.
        /// </summary>
        public override int GetHashCode()
        {
            return (PackageGuid != null ? PackageGuid.ToUpperInvariant().GetHashCode() : 0) * 397 ^ (VersionGuid != null ? VersionGuid.ToUpperInvariant().GetHashCode() : 0);
        }

        /// <summary>
        /// Gets or sets the package GUID.
        /// </summary>
        /// <value>The package GUID.</value>
        public String PackageGuid { get; private set; }

        /// <summary>
        /// Gets or sets the version GUID.
        /// </summary>
        /// <value>The version GUID.</value>
        public String VersionGuid { get; set; }

        /// <summary>
        /// Gets or sets the name of the application.
        /// </summary>
        /// <value>The name of the application.</value>
        public String ApplicationName { get; private set; }

        /// <summary>
        /// Gets or sets the source path.
        /// </summary>
        /// <value>The source path.</value>
        public String SourcePath { get; private set; }

        /// <summary>
        /// Get or Set AppVApplication meta containing raw application start detail
        /// </summary>
        public String ApplicationStartDetail
        {
            get
            {
                return GetMetaValue(RawApplicationStartDetailMetaKey);
            }
            set
            {
                // The setter only adds the key when it is absent. Once stored, later assignments
                // are ignored and the first value stays.
                var appLocationValue = OptionalMetadata.SingleOrDefault(exists => exists.Key.Equals(RawApplicationStartDetailMetaKey, StringComparison.OrdinalIgnoreCase));
                if (appLocationValue.Equals(new KeyValuePair<string, string>()))
                {
                    OptionalMetadata.Add(new KeyValuePair<string, string>(RawApplicationStartDetailMetaKey, value));
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppVApplication"/> class.
        /// </summary>
        /// <param name="applicationStartDetailsPolicy">The application start details policy.</param>
        public AppVApplication(String applicationStartDetailsPolicy)
            : this(applicationStartDetailsPolicy.Split(';'))
        {
            // The raw string is kept whole in metadata after the split constructor has already
            // taken fields from it.
            ApplicationStartDetail = applicationStartDetailsPolicy;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppVApplication"/> class.
        /// </summary>
        public AppVApplication(string[] applicationStartDetailsPolicyElements)
            : this(applicationStartDetailsPolicyElements[2], applicationStartDetailsPolicyElements[3], applicationStartDetailsPolicyElements[4], applicationStartDetailsPolicyElements[1])
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppVApplication"/> class.
        /// </summary>
        public AppVApplication(String packageGuid, String versionGuid, String applicationName = null, string sourcePath = null)
        {
            PackageGuid = packageGuid;
            VersionGuid = versionGuid;
            // With no name, the fallback joins the GUIDs, for example package "A" and version "B"
            // give "A_B".
            ApplicationName = string.IsNullOrEmpty(applicationName) ? string.Format(CultureInfo.CurrentCulture, "{0}_{1}", packageGuid, versionGuid) : applicationName;
            SourcePath = sourcePath;
            OptionalMetadata = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object" /> is equal to the current <see cref="T:System.Object" />.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object" /> to compare with the current object.</param>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        public override bool Equals(Object obj)
        {
            // The exact type check means a subclass instance never equals an AppVApplication, even
            // with the same GUIDs.
            if (obj == null || obj.GetType() != typeof(AppVApplication))
            {
                return false;
            }
            var clientVersion = obj as AppVApplication;
            // Identity is the package and version GUID pair, ignoring case. The name and source
            // path are not compared.
            return clientVersion != null && (string.Equals(PackageGuid, clientVersion.PackageGuid, StringComparison.OrdinalIgnoreCase) && string.Equals(VersionGuid, clientVersion.VersionGuid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override String ToString()
        {
            return (ApplicationName);
        }
    }
}
