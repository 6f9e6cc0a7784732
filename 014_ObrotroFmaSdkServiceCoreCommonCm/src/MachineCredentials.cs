/*
 * Builds this machine's account name as upper-cased DOMAIN\MACHINE$, with the domain left blank
 * when the computer reports no Active Directory domain.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    using Obrotro.Fma.Sdk.Utilities;

    public static class MachineCredentials
    {
        public static string Account
        {
            get
            {
                // With no domain the separator remains, so a machine named web01 gives "\WEB01$".
                return Domain.ToUpperInvariant() + @"\" + TypeResolver<IActiveDirectory>.Instance.LogicalMachineName.ToUpperInvariant() + "$";
            }
        }

        public static string Domain
        {
            get
            {
                if (!string.IsNullOrEmpty(ComputerName.ActiveDirectoryDomain))
                {
                    return TypeResolver<IActiveDirectory>.Instance.GetComputerNetBIOSDomainName();
                }

                return string.Empty;
            }
        }
    }
}
