using System;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Site details; Subnets may be null when that property was not fetched, as recorded in
    /// PropertiesFetched.
    /// </summary>
    public class ADSiteDetailModel : MarshalByRefObject
    {
        public string Name { get; set; }
        public string Guid { get; set; }
        public ADSubnetModel[] Subnets { get; set; }
        /// The user,site and group fetching is done by
        /// 1. Explicit lookup like getSiteByName
        /// 2. By using PowerShell
        /// With 1. All details (or only specific properties (see method:ReadProperties of properties class))
        /// will be fetched resulting availabiility of DirectoryEntry Direcctly
        /// With 2. Explicit Property fetch using VerifyProperties method (Lazy fetch)
        /// explitly populate directoryentry.
        /// So this properties specifically declares if the lookup failed when the request
        /// was of type 2.
        public bool PossibleLookupFailure { get; set; }
        public SiteProperty PropertiesFetched { get; set; }
    }
}
