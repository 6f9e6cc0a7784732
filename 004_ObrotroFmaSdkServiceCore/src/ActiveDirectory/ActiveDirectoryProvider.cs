namespace Obrotro.Fma.Sdk.ActiveDirectory
{
    using System;
    using System.DirectoryServices;
    using System.Security.Principal;

    /// <summary>Finds this computer's object in the directory of its domain.</summary>
    public class ActiveDirectoryProvider
    {
        public static ActiveDirectoryProvider CreateInstance()
        {
            return new ActiveDirectoryProvider();
        }

        /// <summary>The distinguished name of this computer's account (sAMAccountName NAME$) in its domain.</summary>
        public string FindThisComputerDN()
        {
            using (var searcher = new DirectorySearcher($"(&(objectCategory=computer)(sAMAccountName={Environment.MachineName}$))"))
            {
                searcher.PropertiesToLoad.Add("distinguishedName");
                var result = searcher.FindOne();
                return result == null ? null : (string)result.Properties["distinguishedName"][0];
            }
        }

        /// <summary>The SID of this computer's account (sAMAccountName NAME$) in its domain.</summary>
        public SecurityIdentifier FindThisComputerSid()
        {
            using (var searcher = new DirectorySearcher($"(&(objectCategory=computer)(sAMAccountName={Environment.MachineName}$))"))
            {
                searcher.PropertiesToLoad.Add("objectSid");
                var result = searcher.FindOne();
                return result == null ? null : new SecurityIdentifier((byte[])result.Properties["objectSid"][0], 0);
            }
        }
    }
}
