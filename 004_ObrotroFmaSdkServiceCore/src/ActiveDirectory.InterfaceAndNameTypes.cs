/*
 * Declares the name formats, per-name error codes, option flags and result record used to
 * translate account and computer names, plus a directory interface that adds name qualification,
 * registry access, SID and account translation and batch name cracking to the common cmdlet one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obrotro.Fma.Sdk.Registry;
using Obrotro.Fma.Sdk.Utilities;

using Microsoft.Win32;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public enum CrackFormat
    {
        /// <summary>
        /// Values are explicit and skip 4 and 5, so the numbers carry meaning and must be kept when
        /// members are added.
        /// </summary>
        UnknownName = 0,
        Fqdn1779Name = 1,
        NT4AccountName = 2,
        DisplayName = 3,
        UniqueIdName = 6,
        CanonicalName = 7,
        UserPrincipalName = 8,
        ExtendedCanonicalName = 9,
        ServicePrincipalName = 10,
        SidOrSidHistoryName = 11,
        DnsDomainName = 12,
    }

    public enum CrackNameError
    {
        None = 0,
        ResolutionFailure = 1,
        NotFound = 2,
        NotUnique = 3,
        NoMapping = 4,
        FoundDomainOnly = 5,
        NoSyntacticalMapping = 6,
        TrustReferralFailure = 7
    }

    /// <summary>
    /// Options combine with bitwise OR; for example SyntacticalOnly | GlobalCatalogVerify gives 5,
    /// and None (0) sets no option.
    /// </summary>
    [Flags]
    public enum NameOptions
    {
        None = 0,
        SyntacticalOnly = 1,
        EvaluateAtDomainController = 2,
        GlobalCatalogVerify = 4,
        TrustReferral = 8,
    }

    /// <summary>
    /// Members take implicit values 0 to 7 in declaration order, so reordering or inserting one
    /// changes the numbers.
    /// </summary>
    public enum ComputerNameFormat
    {
        NetBios,
        DnsHostName,
        DnsDomain,
        DnsFullyQualified,
        PhysicalNetBios,
        PhysicalDnsHostName,
        PhysicalDnsDomain,
        PhysicalDnsFullyQualified
    }

    /// <summary>
    /// Sequential layout with an automatic character set lets the struct be marshalled, so field
    /// order is part of its layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CrackedName
    {
        public CrackNameError Status;
        public string Domain;
        public string Name;
    }

    public interface IActiveDirectory : CommonCmdlets.IActiveDirectory
    {
        string GetQualifiedNameOfComputer(string name);
        IRegistryAccess ConstructRegistryAccess(RegistryHive hive);
        ISecurityIdentifier TranslateNTAccountNameToSid(string accountName);
        string TranslateSidToNTAccountName(string sidAccount);

        IEnumerable<CrackedName> CrackNames(string domainControllerName, string dnsDomainName, NameOptions options,
                                            CrackFormat formatOffered, CrackFormat formatDesired, string[] names);
    }
}
