#region File Info Header
// =====================================================================
// File:       ContainerActiveDirectory.cs
// Summary:    This class redefines the storage calls used by the FMA service
//             to retrieve Active Directory information.  In this case, we are
//             configured to by-pass Active Directory and instead retrieve
//             the needed information locally.
// =====================================================================
#endregion
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.Security.Principal;

    using Microsoft.Win32;

    using Obrotro.Fma.Sdk.Platform;
    using Obrotro.Fma.Sdk.Registry;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    /// <summary>
    /// This class redefines the storage calls used by the FMA service
    /// to retrieve Active Directory information.  In this case, we are
    /// configured to by-pass Active Directory and instead retrieve
    /// the needed information locally.
    /// </summary>
    public sealed class ContainerActiveDirectory : IActiveDirectory, CommonCmdlets.IActiveDirectory
    {
        /// <summary>
        /// This field holds the UUID of the machine that this process is running on. 
        /// It defaults to the empty GUID (i.e 00000000-0000-0000-0000-000000000000). 
        /// </summary>
        private Guid currentComputerUuid = Guid.Empty;

        /// <summary>
        /// This field holds the SID (Security Identifier) of the machine that this process
        /// is running on. It defaults to the empty value. 
        /// </summary>
        private ISecurityIdentifier currentComputerSid;

        /// <summary>
        /// This is a reference to a logging utility. It is used to log method calls
        /// for this class. 
        /// </summary>
        private readonly IFmaLog log = Loggers.Base;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContainerActiveDirectory"/> class. 
        /// </summary>
        public ContainerActiveDirectory()
        {
        }

        /// <summary>
        /// Gets the logical machine name.
        /// </summary>
        /// <returns>the container name where the code runs.</returns>
        public string LogicalMachineName
        {
            [WrapException]
            get
            {
                return ComputerName.LogicalComputerName;
            }
        }

        /// <summary>
        /// Gets the Security Identifier of this machine. If the value is
        /// not available, null is returned.
        /// </summary>
        /// <value>
        /// The current computer sid.
        /// </value>
        public ISecurityIdentifier CurrentComputerSid
        {
            [WrapException]
            get
            {
                // This runs the first time only; once set, the SID is never recalculated.
                if (this.currentComputerSid == null)
                {
                    // strip off the last part of user sid to get the domain sid
                    using (WindowsIdentity self = WindowsIdentity.GetCurrent())
                    {
                        // The last dash-separated part (the RID) is removed from the process
                        // user's SID; for example "S-1-5-21-1-2-3-500" becomes "S-1-5-21-1-2-3".
                        SecurityIdentifier sid = new SecurityIdentifier(self.User.Value.Substring(0, self.User.Value.LastIndexOf('-')));
                        this.currentComputerSid = NTAccountSidFactory.BuildSecurityIdentifier(sid.Value);
                    }
                }

                return this.currentComputerSid;
            }
        }

        /// <summary>
        /// Gets the UUID of this machine. If the value is not available,
        /// an empty guid (aka Guid.Empty) will be returned.
        /// </summary>
        /// <value>
        /// The current computer Uuid.
        /// </value>
        /// <remarks>
        /// The UUID value returned is the MachineGuid as stored in registry: HKLM\Software\Microsoft\Cryptography\MachineGuid.
        /// </remarks>
        public Guid CurrentComputerUuid
        {
            [WrapException]
            get
            {
                if (this.currentComputerUuid == Guid.Empty)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        // A missing MachineGuid value gives Guid.Empty, so the key is read again
                        // on the next call. If the key itself is missing, key is null and this
                        // line throws.
                        this.currentComputerUuid = Guid.Parse((string)key.GetValue("MachineGuid", Guid.Empty.ToString()));
                        key.Close();
                    }
                }

                return this.currentComputerUuid;
            }
        }

        /// <summary>
        /// Gets the Qualified Host Name of the computer that is executing
        /// this code. The Qualified Host Name is the name by which this
        /// computer can be found over the network.
        /// If the qualified name is not available, null is returned.
        /// </summary>
        /// <value>
        /// The name of the current computer qualified host.
        /// </value>
        public string CurrentComputerQualifiedHostName
        {
            [WrapException]
            get
            {
                // There is no directory lookup here, so the logical machine name stands in for the
                // qualified host name.
                return this.LogicalMachineName;
            }
        }

        /// <summary>
        /// Constructs the registry access.
        /// </summary>
        /// <param name="hive">The hive.</param>
        /// <returns>RegistryAccess object.</returns>
        [WrapException]
        public IRegistryAccess ConstructRegistryAccess(RegistryHive hive)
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
            // The container variant does no account-name translation, so callers must be able to
            // handle NotSupportedException.
            throw new NotSupportedException("TranslateNTAccountNameToSid not supported");
        }

        /// <summary>
        /// Translates an SID value into a trustee name.
        /// </summary>
        /// <param name="sidAccount">The SID of the account.</param>
        /// <returns>Name of the account.</returns>
        public string TranslateSidToNTAccountName(string sidAccount)
        {
            throw new NotSupportedException("TranslateSidToNTAccountName not supported");
        }

        /// <summary>
        /// Translates a well known SID value into a trustee name.
        /// </summary>
        /// <param name="wellKnownSidType">Well known sid type.</param>
        /// <returns>well known sid.</returns>
        public string TranslateWellKnownSidToNTAccountName(WellKnownSidType wellKnownSidType)
        {
            string retVal = null;
            try
            {
                // Unlike the directory version, a plain framework SecurityIdentifier is used here;
                // translating a well-known SID works without a domain.
                IdentityReference res = new SecurityIdentifier(wellKnownSidType, null).Translate(typeof(NTAccount));
                if (res != null)
                {
                    retVal = res.Value;
                }
            }
            catch (Exception ex)
            {
                this.log.TraceErr(@"ContainerActiveDirectory.TranslateWellKnownSidToNTAccountName: Cannot translate WellKnownSidType {0} to Name, exception = {1}", wellKnownSidType, ex.Message);
                Type exceptionType = ex.GetType();
                // The type is matched exactly, so subclasses of these exceptions are rethrown.
                if (exceptionType == typeof(SystemException)
                    || exceptionType == typeof(IdentityNotMappedException)
                    || exceptionType == typeof(System.DirectoryServices.ActiveDirectory.ActiveDirectoryServerDownException)
                    || exceptionType == typeof(System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
                    || exceptionType == typeof(System.DirectoryServices.ActiveDirectory.ActiveDirectoryOperationException)
                    || exceptionType == typeof(System.DirectoryServices.DirectoryServicesCOMException)
                    || exceptionType == typeof(System.Runtime.InteropServices.COMException))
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
            throw new NotSupportedException("GetUuidOfComputer not supported");
        }

        /// <summary>
        /// Gets the qualified host name of a machine that is in a protected net cluster.
        /// </summary>
        /// <param name="name">The member name of protected cluster</param>
        /// <returns>Qualified host name of the machine</returns>
        public string GetQualifiedNameOfComputer(string name)
        {
            throw new NotSupportedException("GetQualifiedNameOfComputer not supported");
        }

        /// <summary>
        /// Gets the computer's NET BIOS domain name.
        /// </summary>
        /// <returns>
        /// Computer domains NET BIOS name.
        /// </returns>
        [WrapException]
        public string GetComputerNetBIOSDomainName()
        {
            // The logical machine name is returned where the domain NetBIOS name would be.
            return this.LogicalMachineName;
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
            throw new NotSupportedException("CrackNames not supported");
        }
    }
}
