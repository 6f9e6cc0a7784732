/*
 * Holds the description of a database update package: the versions it moves between, its own
 * version, two checksums and whether it carries a reference schema.
 */
using System;

namespace Obrotro.Fma.Sdk.Dal
{
    public class UpdatePackageDetails
    {
        public Version FromVersion { get; private set; }

        public Version ToVersion { get; private set; }

        public Version UpdateVersion { get; private set; }

        public string ChecksumMD5 { get; private set; }

        public string ChecksumSHA1 { get; private set; }

        public bool ContainsReferenceSchema { get; private set; }

        /// <summary>
        /// Each version string is parsed by System.Version, so a null or malformed string throws
        /// here.
        /// </summary>
        public UpdatePackageDetails(string fromVersion, string toVersion, string updateVersion, string checksumMD5, string checksumSHA1, bool containsReferenceSchema)
        {
            FromVersion = new Version(fromVersion);
            ToVersion = new Version(toVersion);
            UpdateVersion = new Version(updateVersion);
            ChecksumMD5 = checksumMD5;
            ChecksumSHA1 = checksumSHA1;
            ContainsReferenceSchema = containsReferenceSchema;
        }
    }
}
