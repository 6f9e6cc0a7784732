#region File Info Header
// =====================================================================
// File:       ActiveDirectory.cs
// Summary:    This contains the logic for the ServiceCore ActiveDirectory module that provides
//             methods to communicate with information stored in active directory. 
// =====================================================================
#endregion
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.DirectoryServices;
    using System.DirectoryServices.ActiveDirectory;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Security.Principal;

    using Obrotro.Fma.Sdk.Platform;
    using Obrotro.Fma.Sdk.Registry;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    /// <summary>
    /// This class provides logic for communicating with Microsoft's Active Directory service. 
    /// </summary>
    public sealed class ActiveDirectory : IActiveDirectory, CommonCmdlets.IActiveDirectory
    {
        #region fields

        /// <summary>
        /// This string is the name of the sid entry in an object entry queried from Microsoft's
        /// Active Directory service. 
        /// </summary>
        private const string SidProperty = "objectSid";

        /// <summary>
        /// Microsoft's Active Directory Service's property for a computer's qualified host name.
        /// </summary>
        private const string QualifiedNameProperty = "dnsHostName";

        /// <summary>
        /// Prefix used when binding to LDAP objects.
        /// </summary>
        private const string LdapPrefix = "LDAP://";

        /// <summary>
        /// This is a reference to a logging utility. It is used to log method calls for this class. 
        /// </summary>
        private readonly IFmaLog log = Loggers.Base;

        /// <summary>
        /// This field caches the security identifier of the machine that this process is running on.
        /// </summary>
        private ISecurityIdentifier currentComputerSid;

        /// <summary>
        /// This field holds the UUID of the machine that this process is running on. 
        /// It defaults to the empty GUID (i.e 00000000-0000-0000-0000-000000000000). 
        /// </summary>
        private Guid currentComputerUuid = Guid.Empty;

        /// <summary>
        /// This field caches the qualified host name of the machine that this process is running on.
        /// </summary>
        private string currentComputerQualifiedName;

        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveDirectory"/> class.
        /// </summary>
        public ActiveDirectory()
        {
        }

        #endregion

        #region properties

        /// <summary>
        /// Gets the name of this machine's logical computer name. The logical computer name is 
        /// this machine's computer name if it is in a cluster, or its NetBIOS name otherwise. 
        /// </summary>
        public string LogicalMachineName
        {
            [WrapException]
            get
            {
                return ComputerName.LogicalComputerName;
            }
        }

        /// <summary>
        /// Gets the security identifier of this machine. If the value is not available, null is returned.
        /// </summary>
        public ISecurityIdentifier CurrentComputerSid
        {
            [WrapException]
            get
            {
                // The cache test is on null, so a lookup that found no SID is retried on every
                // read rather than remembered.
                if (this.currentComputerSid == null)
                {
                    string dn = FindThisComputerDn();

                    // A null or empty name means this computer has no directory object, so nothing
                    // is bound and null is returned.
                    if (!string.IsNullOrEmpty(dn))
                    {
                        this.currentComputerSid = this.FindObjectSid(dn);
                    }
                }

                return this.currentComputerSid;
            }
        }

        /// <summary>
        /// Gets the UUID of this machine. If the value is not available, an empty guid (aka Guid.Empty) will be returned.
        /// </summary>
        /// <remarks>
        /// The UUID value returned is the object GUID of this computer's directory entry.
        /// </remarks>
        public Guid CurrentComputerUuid
        {
            [WrapException]
            get
            {
                // Guid.Empty doubles as "not yet looked up", so a failed lookup (which also yields
                // Guid.Empty) is retried on the next read.
                if (this.currentComputerUuid == Guid.Empty)
                {
                    this.currentComputerUuid = this.GetUuidOfLocalComputer();
                }

                return this.currentComputerUuid;
            }
        }

        /// <summary>
        /// Gets the Qualified Host Name of the computer that is executing this code. The Qualified Host 
        /// Name is the name by which this computer can be found over the network. 
        /// If the qualified name is not available, null is returned.
        /// </summary>
        public string CurrentComputerQualifiedHostName
        {
            [WrapException]
            get
            {
                // As with the SID, a null result is not cached and the directory is queried again
                // on each call.
                if (this.currentComputerQualifiedName == null)
                {
                    string dn = FindThisComputerDn();

                    if (!string.IsNullOrEmpty(dn))
                    {
                        this.currentComputerQualifiedName = this.FindObjectQualifiedName(dn);
                    }
                }

                return this.currentComputerQualifiedName;
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Constructs the registry access.
        /// </summary>
        /// <param name="hive">The hive.</param>
        /// <returns>RegistryAccess object.</returns>
        [WrapException]
        public IRegistryAccess ConstructRegistryAccess(Microsoft.Win32.RegistryHive hive)
        {
            return new RegistryAccess(hive);
        }

        /// <summary>
        /// Translates a trustee name into an SID value.
        /// </summary>
        /// <param name="accountName">Name of the account.</param>
        /// <returns>Sid of the account.</returns>
        public ISecurityIdentifier TranslateNTAccountNameToSid(string accountName)
        {
            ISecurityIdentifier ret;

            try
            {
                ret = (ISecurityIdentifier)NTAccountSidFactory.BuildNTAccount(accountName).Translate(typeof(SecurityIdentifier));
            }
            catch (Exception ex)
            {
                this.log.TraceErr(@"Cannot translate name {0} to Sid, exception = {1}", accountName, ex.Message);
                // The type is compared exactly, so a subclass of any listed exception is rethrown
                // rather than mapped to null.
                Type exceptionType = ex.GetType();

                // Directory outages, missing objects and COM failures become a null result; any
                // other failure, such as a bad argument, propagates.
                if (exceptionType == typeof(ActiveDirectoryServerDownException)
                    || exceptionType == typeof(ActiveDirectoryObjectNotFoundException)
                    || exceptionType == typeof(ActiveDirectoryOperationException)
                    || exceptionType == typeof(DirectoryServicesCOMException)
                    || exceptionType == typeof(COMException))
                {
                    return null;
                }
                else
                {
                    throw;
                }
            }
            return ret;
        }

        /// <summary>
        /// Translates an SID value into a trustee name.
        /// </summary>
        /// <param name="sidAccount">The SID of the account.</param>
        /// <returns>Name of the account.</returns>
        public string TranslateSidToNTAccountName(string sidAccount)
        {
            string retVal = null;

            try
            {
                // The result of Translate is cast to the project's identity interface; the null
                // check covers a translation that yields nothing.
                var res = NTAccountSidFactory.BuildSecurityIdentifier(sidAccount).Translate(typeof(NTAccount));
                if (res != null)
                {
                    retVal = res.Value;
                }
            }
            catch (Exception ex)
            {
                this.log.TraceErr(@"Cannot translate Sid {0} to Name, exception = {1}", sidAccount, ex.Message);
                Type exceptionType = ex.GetType();

                // SystemException matches only when thrown as that exact type, not its many
                // subclasses.
                if (exceptionType == typeof(SystemException)
                    || exceptionType == typeof(IdentityNotMappedException)
                    || exceptionType == typeof(ActiveDirectoryServerDownException)
                    || exceptionType == typeof(ActiveDirectoryObjectNotFoundException)
                    || exceptionType == typeof(ActiveDirectoryOperationException)
                    || exceptionType == typeof(DirectoryServicesCOMException)
                    || exceptionType == typeof(COMException))
                {
                    return null;
                }
                else
                {
                    throw;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Translates a well known SID value into a trustee name.
        /// </summary>
        /// <param name="wellKnownSidType">Well known sid type</param>
        /// <returns>well known sid.</returns>
        public string TranslateWellKnownSidToNTAccountName(WellKnownSidType wellKnownSidType)
        {
            string retVal = null;

            try
            {
                var res = NTAccountSidFactory.BuildSecurityIdentifier(wellKnownSidType, null).Translate(typeof(NTAccount));
                if (res != null)
                {
                    retVal = res.Value;
                }
            }
            catch (Exception ex)
            {
                this.log.TraceErr(@"Cannot translate WellKnownSidType {0} to Name, exception = {1}", wellKnownSidType, ex.Message);
                Type exceptionType = ex.GetType();
                if (exceptionType == typeof(SystemException)
                    || exceptionType == typeof(IdentityNotMappedException)
                    || exceptionType == typeof(ActiveDirectoryServerDownException)
                    || exceptionType == typeof(ActiveDirectoryObjectNotFoundException)
                    || exceptionType == typeof(ActiveDirectoryOperationException)
                    || exceptionType == typeof(DirectoryServicesCOMException)
                    || exceptionType == typeof(COMException))
                {
                    return null;
                }
                else
                {
                    throw;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Gets the UUID of a machine that Sid is defined. 
        /// </summary>
        /// <param name="sid">Sid of the computer account.</param>
        /// <returns>Uuid of the machine.</returns>
        public Guid GetUuidOfComputer(SecurityIdentifier sid)
        {
            try
            {
                // The SID's string form is put straight into the LDAP filter, for example
                // "(objectsid=S-1-5-...)".
                SearchResult result = GetComputerActiveDirectoryEntry("objectsid", sid.Value);

                if (result == null)
                {
                    // A missing computer is reported as ActiveDirectoryObjectNotFoundException so
                    // the catch below logs it before it reaches the caller.
                    throw new ActiveDirectoryObjectNotFoundException();
                }

                // objectguid is read as a 16-byte array; the first value of the property is taken.
                return new Guid(result.Properties["objectguid"][0] as byte[]);
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                Log.TraceErr("Failed to lookup machine Uuid in Active Directory.");
                throw;
            }
        }

        /// <summary>
        /// Gets the qualified host name of a machine that is in a protected net cluster.
        /// </summary>
        /// <param name="name">The member name of protected cluster.</param>
        /// <returns>Qualified host name of the machine.</returns>
        [WrapException]
        public string GetQualifiedNameOfComputer(string name)
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.GetQualifiedNameOfComputer"))
            {
                try
                {
                    // Matches on the computer's common name; the value is placed in the filter
                    // without escaping.
                    SearchResult result = GetComputerActiveDirectoryEntry("cn", name);

                    if (result == null)
                    {
                        throw new ActiveDirectoryObjectNotFoundException();
                    }

                    // The first dnsHostName value is returned as text.
                    return result.Properties[QualifiedNameProperty][0].ToString();
                }
                catch (ActiveDirectoryObjectNotFoundException)
                {
                    this.log.TraceErr("Failed to lookup machine dnsHostName in Active Directory.");
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the computer's NET BIOS domain name.
        /// </summary>
        /// <returns>Computer domains NET BIOS name</returns>
        [WrapException]
        public string GetComputerNetBIOSDomainName()
        {
            return ComputerName.EvaluateMachineNetBiosDomain().Value;
        }

        /// <summary>
        /// Crack the strings into a CrackedName object. 
        /// </summary>
        /// <param name="domainControllerName">The domain controller name.</param>
        /// <param name="dnsDomainName">The domain name.</param>
        /// <param name="options">Options for the call.</param>
        /// <param name="formatOffered">Indicates the format for names in search string array.</param>
        /// <param name="formatDesired">Indicated the format for names in the result.</param>
        /// <param name="names">Array of strings to search for.</param>
        /// <returns>IEnumerable&lt;CrackedName&gt; object.</returns>
        public IEnumerable<CrackedName> CrackNames(string domainControllerName, string dnsDomainName, NameOptions options, CrackFormat formatOffered, CrackFormat formatDesired, string[] names)
        {
            IntPtr directoryServiceHandle;
            // DsBind returns zero on success and a Win32 error code otherwise, which is raised as
            // Win32Exception.
            uint bindReturnCode = NativeMethods.DsBind(domainControllerName, dnsDomainName, out directoryServiceHandle);
            if (bindReturnCode != 0)
            {
                this.log.TraceErr(@"DsBind failed with error: {0}", bindReturnCode);
                throw new Win32Exception((int)bindReturnCode);
            }

            // The handle is released in finally so a failure inside CrackNames does not leak the
            // bind.
            try
            {
                return NativeMethods.CrackNames(directoryServiceHandle, options, formatOffered, formatDesired, names);
            }
            finally
            {
                // An unbind failure is only logged, so it never hides the result or the exception
                // from CrackNames.
                uint returnCode = NativeMethods.DsUnBind(ref directoryServiceHandle);
                if (returnCode != 0)
                {
                    Win32Exception unbindException = new Win32Exception((int)returnCode);
                    this.log.TraceMsg("DsUnBind failed {0} ", unbindException.ToString());
                }
            }
        }

        /// <summary>
        /// Gets the UUID of the computer we are running on.
        /// </summary>
        /// <returns>Machine UUID as a <see cref="Guid "/>.</returns>
        private Guid GetUuidOfLocalComputer()
        {
            // FindThisComputerDn may return null or empty when this computer has no directory
            // object, in which case Guid.Empty is returned.
            string dn = FindThisComputerDn();
            if (string.IsNullOrEmpty(dn))
            {
                return Guid.Empty;
            }

            return this.FindObjectGuid(dn);
        }

        /// <summary>
        /// Finds the Object Guid for a specific directory entry.
        /// </summary>
        /// <param name="objectDn">The Object Dn of the entry.</param>
        /// <returns>
        /// Guid of the entry or an empty guid if the search failed.
        /// </returns>
        private Guid FindObjectGuid(string objectDn)
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.FindObjectGuid"))
            {
                if (objectDn == null)
                {
                    throw new ArgumentNullException("objectDn");
                }

                // BindToObject returns null when all three bind paths fail; the using statement
                // accepts that, and an empty guid is returned then.
                using (DirectoryEntry entry = this.BindToObject(objectDn))
                {
                    if (entry == null)
                    {
                        return Guid.Empty;
                    }

                    try
                    {
                        // RefreshCache loads the properties from the server, so a missing object
                        // surfaces here as COMException.
                        entry.RefreshCache();
                        return entry.Guid;
                    }
                    catch (COMException ex)
                    {
                        this.log.TraceMsg(@"Object {0} not found for DN: {1}", objectDn, ex);
                        return Guid.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the Object Sid for a specific directory entry.
        /// </summary>
        /// <param name="objectDn">The Object Dn of the entry.</param>
        /// <returns>
        /// Sid of the entry or null if the search failed.
        /// </returns>
        private ISecurityIdentifier FindObjectSid(string objectDn)
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.FindObjectSid"))
            {
                if (objectDn == null)
                {
                    throw new ArgumentNullException("objectDn");
                }

                using (DirectoryEntry entry = this.BindToObject(objectDn))
                {
                    if (entry == null)
                    {
                        return null;
                    }

                    try
                    {
                        entry.RefreshCache();

                        // objectSid holds the binary SID; it is converted to its string form
                        // before being wrapped in the project's SID type.
                        var rawSid = new SecurityIdentifier((byte[])entry.Properties[SidProperty].Value, 0);
                        return NTAccountSidFactory.BuildSecurityIdentifier(rawSid.Value);
                    }
                    catch (COMException ex)
                    {
                        this.log.TraceMsg(@"Object {0} not found for DN: {1}", objectDn, ex);
                        return null;
                    }
                }
            }
        }

        private string FindObjectQualifiedName(string objectDn)
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.FindObjectQualifiedName"))
            {
                if (objectDn == null)
                {
                    throw new ArgumentNullException("objectDn");
                }

                using (DirectoryEntry entry = this.BindToObject(objectDn))
                {
                    if (entry == null)
                    {
                        return null;
                    }

                    try
                    {
                        entry.RefreshCache();
                        // Value is null when the entry has no dnsHostName, and ToString then
                        // throws a NullReferenceException that is not caught here.
                        return entry.Properties[QualifiedNameProperty].Value.ToString();
                    }
                    catch (COMException ex)
                    {
                        this.log.TraceMsg(@"Object {0} not found for DN: {1}", objectDn, ex);
                        return null;
                    }
                }
            }
        }
        
        /// <summary>
        /// Bind to object in AD.
        /// </summary>
        /// <param name="objectDn">Distinguished name of the object.</param>
        /// <returns>Directory entry object.</returns>
        private DirectoryEntry BindToObject(string objectDn)
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.BindToObject"))
            {
                // A forward slash separates server from path in an LDAP URL, so slashes inside the
                // name are escaped; for example "CN=a/b" becomes "CN=a\/b".
                objectDn = objectDn.Replace("/", "\\/");

                // Try to bind to objects in default DN (Distinguished Name) path
                DirectoryEntry entry;

                // Three paths are tried in order: the default server, the PDC role owner by IP,
                // then the domain name. The first that passes RefreshCache is used.
                try
                {
                    String defaultActivePath = LdapPrefix + objectDn;
                    this.log.TraceMsg(@"Binding to AD object with default path: {0}", defaultActivePath);
                    entry = new DirectoryEntry(defaultActivePath);
                    // DirectoryEntry binds lazily, so RefreshCache forces the bind here and makes
                    // failure show up inside this try.
                    entry.RefreshCache();
                }
                catch (Exception ex)
                {
                    this.log.TraceMsg("Default binding path failed\n{0}", ex);
                    entry = null;
                }

                // Try to bind to objects in PDC DN (Distinguished Name) path
                if (entry == null)
                {
                    try
                    {
                        string pdcServer = Domain.GetComputerDomain().PdcRoleOwner.IPAddress;
                        String ldapPdcActivePath = string.Format(
                                        CultureInfo.InvariantCulture,
                                        "{0}{1}/{2}",
                                        LdapPrefix,
                                        pdcServer,
                                        objectDn);

                        this.log.TraceMsg(@"Binding to AD object with PDC path: {0}", ldapPdcActivePath);
                        entry = new DirectoryEntry(ldapPdcActivePath);
                        entry.RefreshCache();
                    }
                    catch (Exception ex)
                    {
                        this.log.TraceMsg("PDC binding path failed\n{0}", ex);
                        entry = null;
                    }
                }

                // Try to bind to objects in domain specific path
                if (entry == null)
                {
                    try
                    {
                        string domainName = Domain.GetComputerDomain().Name;
                        String domainActivePath = string.Format(
                                        CultureInfo.InvariantCulture,
                                        "{0}{1}/{2}",
                                        LdapPrefix,
                                        domainName,
                                        objectDn);

                        this.log.TraceMsg(@"Binding to AD object with domain path: {0}", domainActivePath);
                        entry = new DirectoryEntry(domainActivePath);
                        entry.RefreshCache();
                    }
                    catch (Exception ex)
                    {
                        this.log.TraceMsg("Domain specific binding path failed\n{0}", ex);
                        entry = null;
                    }
                }

                this.log.TraceMsg(entry != null ? "AD Object successfully bound" : "AD Object was not found");
                // Null when every path failed; the caller owns and disposes the returned entry.
                return entry;
            }
        }

        /// <summary>
        /// Finds the distinguished name of this computer object stored inside the active directory.
        /// </summary>
        /// <returns>
        /// The distinguished name of the local computer.
        /// </returns>
        private static string FindThisComputerDn()
        {
            return global::Obrotro.Fma.Sdk.ActiveDirectory.ActiveDirectoryProvider.CreateInstance()
                .FindThisComputerDN();
        }

        /// <summary>
        /// Gets a computer's Active Directory Entry from the Active Directory database
        /// that corresponds to the filter and value provided.
        /// </summary>
        /// <param name="filter">The active directory filter.</param>
        /// <param name="value">Value for the filter.</param>
        /// <returns>A <see cref="SearchResult"/> object having the first directory entry
        /// from the active directory.
        /// </returns>
        private static SearchResult GetComputerActiveDirectoryEntry(string filter, string value)
        {
            // The search starts at the computer's own domain root and does not follow referrals,
            // so computers in other domains are not found.
            var domainComputerSearcher = new DirectorySearcher(Domain.GetComputerDomain().GetDirectoryEntry())
            {
                CacheResults = true,
                ReferralChasing = ReferralChasingOption.None,
                Filter = string.Format(
                                        CultureInfo.InvariantCulture,
                                        "(&(objectclass=computer)(objectcategory=computer)({0}={1}))",
                                        filter,
                                        value),
                SearchScope = SearchScope.Subtree
            };

            // FindOne returns null when nothing matches; when several match, only the first is
            // used.
            return domainComputerSearcher.FindOne();
        }

        /// <summary>
        /// This class contains methods and constructs that are required to interact with DirectoryServices lower level interfaces.
        /// </summary>
        private static class NativeMethods
        {
            // See: DsBindW: http://msdn2.microsoft.com/en-us/library/ms674861.aspx
            /// <summary>
            /// DsBind native method. 
            /// </summary>
            /// <param name="domainControllerName">Name of the domain controller</param>
            /// <param name="dnsDomainName">Domain Name.</param>
            /// <param name="directoryServiceHandlePointer">The object pointer</param>
            /// <returns>Error code</returns>
            [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
            internal static extern uint DsBind(string domainControllerName, string dnsDomainName, out IntPtr directoryServiceHandlePointer);

            // See: DsUnBindW: http://msdn2.microsoft.com/en-us/library/ms676013.aspx
            /// <summary>
            /// DsUnBind native method
            /// </summary>
            /// <param name="directoryServiceHandlePointer">The object pointer</param>
            /// <returns>Error code</returns>
            [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
            internal static extern uint DsUnBind(ref IntPtr directoryServiceHandlePointer);

            /// <summary>
            /// DsCrackNames
            /// </summary>
            /// <param name="directoryServiceHandle">Handle returned from DsBind</param>
            /// <param name="flags">Name crack options</param>
            /// <param name="formatOffered">format for input string</param>
            /// <param name="formatDesired">format for output string</param>
            /// <param name="cNames">count of input strings</param>
            /// <param name="rpNames">Input string</param>
            /// <param name="ppResult">struct containing Cracked names</param>
            /// <returns>Error code</returns>
            [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
            private static extern uint DsCrackNames(
                IntPtr directoryServiceHandle,
                NameOptions flags,
                CrackFormat formatOffered,
                CrackFormat formatDesired,
                uint cNames,
                string[] rpNames,
                out IntPtr ppResult);

            /// <summary>
            /// Free the result from DsCrackNames
            /// </summary>
            /// <param name="pResult">The handler</param>
            [DllImport("ntdsapi.dll", CharSet = CharSet.Auto)]
            private static extern void DsFreeNameResult(IntPtr pResult);

            /// <summary>
            /// Calls the DsCrackNames method and parses the result into a list
            /// </summary>
            /// <param name="directoryServiceHandle">DS handle from DsBind</param>
            /// <param name="flags">Name crack options</param>
            /// <param name="formatOffered">format for input string</param>
            /// <param name="formatDesired">format for output string</param>
            /// <param name="names">Input string</param>
            /// <returns>An IEnumerable of matching objects</returns>
            /// <exception cref="Win32Exception"></exception>
            public static IEnumerable<CrackedName> CrackNames(
                IntPtr directoryServiceHandle,
                NameOptions flags,
                CrackFormat formatOffered,
                CrackFormat formatDesired,
                string[] names)
            {
                IntPtr resultPointer;
                // A null names array is passed with a count of zero.
                uint errorCode = DsCrackNames(
                    directoryServiceHandle,
                    flags,
                    formatOffered,
                    formatDesired,
                    (uint)(names == null ? 0 : names.Length),
                    names,
                    out resultPointer);

                if (errorCode != 0)
                {
                    throw new Win32Exception((int)errorCode);
                }

                try
                {
                    // The result block is copied into managed structs before it is freed, so the
                    // returned list does not point into native memory.
                    var result = (CrackNameResult)Marshal.PtrToStructure(resultPointer, typeof(CrackNameResult));

                    IntPtr itemArrayPointer = result.ItemArrayPointer;
                    var crackedNames = new List<CrackedName>();
                    for (int i = 0; i < result.ItemCount; i++)
                    {
                        var item = (CrackedName)Marshal.PtrToStructure(itemArrayPointer, typeof(CrackedName));

                        crackedNames.Add(item);
                        // The item array is walked by adding each struct's marshaled size to the
                        // pointer.
                        itemArrayPointer = (IntPtr)((long)itemArrayPointer + Marshal.SizeOf(item));
                    }

                    return crackedNames;
                }
                finally
                {
                    // Runs only after a successful call, since a nonzero error code throws before
                    // this try is entered.
                    DsFreeNameResult(resultPointer);
                }
            }

            /// <summary>
            /// Field order and layout must match the native name result header: the count, then the
            /// array pointer.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            private struct CrackNameResult
            {
                /// <summary>
                /// Number of objects found.
                /// </summary>
                public readonly uint ItemCount;

                /// <summary>
                /// Pointer to array of DS_NAME_RESULT_ITEM structures.
                /// </summary>
                public readonly IntPtr ItemArrayPointer;
            }
        }

        #endregion
    }
}
