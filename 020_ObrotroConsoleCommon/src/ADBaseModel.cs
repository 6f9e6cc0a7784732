using System;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Derives from MarshalByRefObject, so instances passed across application domains are used by
    /// reference rather than copied.
    /// </summary>
    public class ADBaseModel : MarshalByRefObject
    {
        public string Domain { get; set;}
        public string Forest { get; set; }
        public string Guid { get; set; }
        public string DistinguishedName { get; set; }
        public string CanonicalName { get; set; }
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
        /// <summary>
        /// Server the entry was read from, when known.
        /// </summary>
        public string DirectoryServer { get; set; }
    }
}
