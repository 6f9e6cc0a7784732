/*
 * Declares directory-lookup and picker-dialog operations as one interface, so callers depend on
 * these signatures rather than on a concrete implementation.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Security.Principal;
using System.DirectoryServices.ActiveDirectory;
using System.Net.NetworkInformation;

namespace Obrotro.GroupPolicy.Utilities
{
    #region IAdProxies

    public interface IAdProxies
    {
        string ShowOuPicker(Window parent);

        /// <summary>
        /// The result is a list even when allowMultiple is false.
        /// </summary>
        IList<UserIdentity> ShowUserPicker(Window parent, bool allowMultiple);

        string LookupAccountName(string sid);

        string LookupAccountSid(string name);

        IList<string> LookupOrgUnit(string name);
    }

    #endregion IAdProxies
}
