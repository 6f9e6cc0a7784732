// Stand-in for System.DirectoryServices.ActiveDirectory.Domain (System.DirectoryServices), the Active Directory domain
// of this computer, which Mono leaves unimplemented. These machines have no directory server, so the computer is in
// no domain: GetComputerDomain fails as Windows does on a computer that joined none. Compiled into the projects that
// ask (src/Obrotro.Fma.Sdk.Utilities), in place of System.DirectoryServices'.
namespace System.DirectoryServices.ActiveDirectory
{
    internal sealed class Domain
    {
        private Domain()
        {
        }

        public string Name { get; }

        public static Domain GetComputerDomain()
        {
            throw new ActiveDirectoryObjectNotFoundException("The computer is not joined to a domain.");
        }
    }
}
