/*
 * Wraps System.Security.Principal's NTAccount and SecurityIdentifier in the SDK's
 * IIdentityReference and ISecurityIdentifier. Every way back out, including Translate on either
 * wrapper, goes through Wrap. So a SID result always comes back as a SecurityIdentifierReference,
 * which callers can test for as ISecurityIdentifier, and any other identity comes back as an
 * AccountReference.
 */
namespace Obrotro.Fma.Sdk.Platform
{
    using System;
    using System.Security.Principal;
    using Obrotro.Fma.Sdk.Utilities;

    /// <summary>Builds the platform's accounts and SIDs (System.Security.Principal's, translated by the platform).</summary>
    public static class NTAccountSidFactory
    {
        public static IIdentityReference BuildNTAccount(string accountName) => Wrap(new NTAccount(accountName));

        public static SecurityIdentifierReference BuildSecurityIdentifier(string sid) => new SecurityIdentifierReference(new SecurityIdentifier(sid));

        /// <summary>
        /// A null domainSid stays null. Otherwise it is rebuilt from its Value string, so any
        /// ISecurityIdentifier can be given, not only a SecurityIdentifierReference.
        /// </summary>
        public static SecurityIdentifierReference BuildSecurityIdentifier(WellKnownSidType sidType, ISecurityIdentifier domainSid) =>
            new SecurityIdentifierReference(new SecurityIdentifier(sidType, domainSid == null ? null : new SecurityIdentifier(domainSid.Value)));

        private static IIdentityReference Wrap(IdentityReference reference) =>
            reference is SecurityIdentifier sid ? new SecurityIdentifierReference(sid) : (IIdentityReference)new AccountReference(reference);

        /// <summary>A SID.</summary>
        public sealed class SecurityIdentifierReference : IIdentityReference, ISecurityIdentifier
        {
            private readonly SecurityIdentifier sid;

            public SecurityIdentifierReference(SecurityIdentifier sid)
            {
                this.sid = sid;
            }

            public string Value => this.sid.Value;

            /// <summary>
            /// The framework's result is wrapped again, so translating a SID to NTAccount yields an
            /// AccountReference.
            /// </summary>
            public IIdentityReference Translate(Type targetType) => Wrap(this.sid.Translate(targetType));
        }

        private sealed class AccountReference : IIdentityReference
        {
            private readonly IdentityReference account;

            public AccountReference(IdentityReference account)
            {
                this.account = account;
            }

            public string Value => this.account.Value;

            public IIdentityReference Translate(Type targetType) => Wrap(this.account.Translate(targetType));
        }
    }
}
