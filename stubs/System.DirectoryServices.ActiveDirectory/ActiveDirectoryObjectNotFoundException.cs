// Stand-in for System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException, whose constructor Mono
// leaves unimplemented: the directory has no such object. Compiled in with Domain.cs.
namespace System.DirectoryServices.ActiveDirectory
{
    internal sealed class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message)
            : base(message)
        {
        }
    }
}
