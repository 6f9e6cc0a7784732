using System;
namespace Obrotro.Console.Common
{
    /// <summary>
    /// Forest details; the array members may be null when the matching properties were not fetched,
    /// as recorded in PropertiesFetched.
    /// </summary>
    public class ADForestDetailModel : MarshalByRefObject
    {
        public string Name { get; set; }
        public string RootDomain { get; set; }
        public string[] Domains { get; set; }
        public string[] Sites { get; set; }
        public string[] TrustedForests { get; set; }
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
        public ForestProperty PropertiesFetched { get; set; }
    }
}
