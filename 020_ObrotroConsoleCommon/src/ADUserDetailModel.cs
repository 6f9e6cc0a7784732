/*
 * Extends the base directory fields with a user's identity names, SID, group and deny-only SID
 * lists, password expiry data, address and phone fields, account state, the set of fetched
 * properties and the bound DirectoryEntry. The bool? and long? members let a value be absent,
 * separately from false or zero.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Console.Common
{
    public class ADUserDetailModel : ADBaseModel
    {
        public string DisplayName { get; set; }
        public string SamName { get; set; }
        public string SamAccountName { get; set; }
        public string CommonName { get; set; }
        public string PrincipalName { get; set; }
        public string Sid { get; set; }

        // Not Populated by WMI
        public IList<string> GroupSids { get; set; }
        // Not Populated by WMI
        public IList<string> DenyOnlySids { get; set; }
        public bool? PasswordCanExpire { get; set; }
        public long? DaysUntilPasswordExpiry { get; set; }
        // Not Populated by WMI
        public bool? IsBuiltIn { get; set; }
        public bool? IsGroup { get; set; }
        public string Name { get; set; }
        public string StreetAddress { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string Mail { get; set; }
        public string TelephoneNumber { get; set; }
        public string HomePhone { get; set; }
        public string Mobile { get; set; }
       
        public bool? Enabled { get; set; }
        public bool? Locked { get; set; }
        /// <summary>
        /// This records which user properties were read into this instance.
        /// </summary>
        public UserProperty PropertiesFetched { get; set; }
        public DirectoryEntry DirectoryEntry { get; set; }
    }
}
