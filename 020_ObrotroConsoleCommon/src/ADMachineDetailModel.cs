using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Machine details; IPAddressResolveMethod tells how IPAddress was obtained, and DirectoryEntry
    /// may be null for partial lookups.
    /// </summary>
    public class ADMachineDetailModel : ADBaseModel
    {
        // Note: samName and samAccountName looks like the same,
        //       But it is subtlely different
        // In Powershell, we get samAccountName through Get-Machine command
        // But getMachineByName from API will fill samName.
        public string SamName { get; set; }
        public string SamAccountName { get; set; }
        public string DnsName { get; set; }
        public string Sid { get; set; }
        /// <summary>
        /// Service Principal Names linked to machine beginning with RalveVan
        /// </summary>
        public IEnumerable<string> ServicePrincipalNames { get; set; }
        public string[] IPAddress { get; set; }
        public MachineIPAddressResolveMethod IPAddressResolveMethod { get; set; }
        public bool Enabled { get; set; }
        public bool Locked { get; set; }
        public MachineProperty PropertiesFetched { get; set; }
        public DirectoryEntry DirectoryEntry { get; set; }
    }
}
