/*
 * Declares the directory lookups and the account and OU pickers that callers use; NonUiProxies
 * implements them without UI.
 */
using System.Collections.Generic;
using System.Windows;

namespace Obrotro.GroupPolicy.Utilities
{
    public interface IAdProxies
    {
        IList<UserIdentity> ShowUserPicker(Window parent, bool allowMultiple);

        string ShowOuPicker(Window parent);

        string LookupAccountName(string sid);

        string LookupAccountSid(string name);

        IList<string> LookupOrgUnit(string name);
    }
}
