namespace Obrotro.Ica.Tools.IcaConfiguration.Utils
{
    /// <summary>Accounts written as "DOMAIN\user".</summary>
    public static class AccountUtil
    {
        public static string GetDomainName(string account)
        {
            var separator = account.IndexOf('\\');
            // With no backslash, the domain is empty.
            return separator < 0 ? string.Empty : account.Substring(0, separator);
        }

        public static string GetUserName(string account)
        {
            // With no backslash, IndexOf gives -1, so the substring starts at 0 and the whole
            // string is the user name.
            return account.Substring(account.IndexOf('\\') + 1);
        }

        public static string CreateAccount(string userName, string domainName)
        {
            return domainName + "\\" + userName;
        }
    }
}
