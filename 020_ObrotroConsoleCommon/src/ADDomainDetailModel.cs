using System;
using System.DirectoryServices;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Domain details; the string arrays may be null when the matching properties were not fetched,
    /// as recorded in PropertyFetched.
    /// </summary>
    public class ADDomainDetailModel : MarshalByRefObject
    {
        public string Forest { get; set; }
        public string Parent { get; set; }
        public string Name { get; set; }
        public DirectoryEntry DirectoryEntry { get; set; }
        /// <summary>
        /// Fully Qualified Domain Name
        /// </summary>
        public string[] Children { get; set; }
        public string Sid { get; set; }
        public Guid Guid { get; set; }
        public string NetBiosName { get; set; }
        public string DistinguishedName { get; set; }
        public string[] Controllers { get; set; }
        /// <summary>
        /// Fully Qualified Domain Name
        /// </summary>
        public string DefaultController { get; set; }

        /// <summary>
        /// Fully Qualified Domain Name
        /// </summary>
        public string[] TrustedDomains { get; set; }

        /// The user,machine and group fetching is done by
        /// 1. Explicit lookup like getComputerByName
        /// 2. By using PowerShell
        /// With 1. All details (or only specific properties (see method:ReadProperties of properties class))
        /// will be fetched resulting availabiility of DirectoryEntry Direcctly
        /// With 2. Explicit Property fetch using VerifyProperties method (Lazy fetch)
        /// explitly populate directoryentry.
        /// So this properties specifically declares if the lookup failed when the request
        /// was of type 2.
        public bool PossibleLookupFailure { get; set; }
        public DomainProperty PropertyFetched { get; set; }
    }
    /// <summary>
    /// Domains are equal when their names match ignoring case; ForestName, DirectoryEntry and Tag
    /// play no part in equality.
    /// </summary>
    public sealed class ADDomainModel
    {
        public ADDomainModel() { }
        public string Name { get; set; }
        public string ForestName { get; set; }
        public ADDirectoryEntryModel DirectoryEntry { get; set; }
        public object Tag { get; set; }
        /// <summary>
        /// Name must be set first: a null Name throws here for a non-null argument.
        /// </summary>
        public override bool Equals(object obj)
        {
            var x = obj as ADDomainModel;
            return x != null && Name.Equals(x.Name, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Hashing uses the same case-insensitive rule as Equals so the model works as a dictionary
        /// key.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
