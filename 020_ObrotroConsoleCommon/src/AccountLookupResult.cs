/*
 * Pairs the account name a caller asked for with either the resolved account or an error text.
 * Each constructor requires its own argument, so a result has Account set and Error null, or the
 * reverse. The private setters keep it fixed after construction, and callers can branch on Account
 * being non-null.
 */
using System;

namespace Obrotro.Console.Common
{
    public sealed class AccountLookupResult
    {
        public AccountLookupResult(string inputAccountName, ADAccountModel account)
        {
            if (inputAccountName == null)
            {
                throw new ArgumentNullException("inputAccountName");
            }

            if (account == null)
            {
                throw new ArgumentNullException("account");
            }

            this.InputAccountName = inputAccountName;
            this.Account = account;
        }

        public AccountLookupResult(string inputAccountName, string error)
        {
            if (inputAccountName == null)
            {
                throw new ArgumentNullException("inputAccountName");
            }

            if (error == null)
            {
                throw new ArgumentNullException("error");
            }

            this.InputAccountName = inputAccountName;
            this.Error = error;
        }

        public string InputAccountName { get; private set; }
        public string Error { get; private set; }
        public ADAccountModel Account { get; private set; }
    }
}
