/*
 * Holds one operation's allowed and rejected scope ids and answers the boundary questions from the
 * allowed list alone. Null means unrestricted, an empty sequence means no permission, and any
 * other content restricts the operation to those ids.
 */
namespace Obrotro.Fma.Sdk.DelegatedAdminInterfaces
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The scopes in which an operation is allowed: no allowed list (null) means every scope, an empty one none.
    /// </summary>
    public class OperationScopes
    {
        public OperationScopes(string operation, IEnumerable<Guid> allowedScopes, IEnumerable<Guid> rejectedScopes)
        {
            this.Operation = operation;
            this.AllowedScopes = allowedScopes;
            this.RejectedScopes = rejectedScopes;
        }

        public string Operation { get; }

        public IEnumerable<Guid> AllowedScopes { get; }

        public IEnumerable<Guid> RejectedScopes { get; }

        public static OperationScopes UnrestrictedAccess()
        {
            // Leaves Operation empty and both lists null, so HasFullAccess is true and ToString
            // gives "all scopes".
            return new OperationScopes(string.Empty, null, null);
        }

        public bool HasFullAccess()
        {
            return this.AllowedScopes == null;
        }

        public bool HasNoPermissions()
        {
            // A null list means full access, not no access, so both tests return false only for a
            // non-empty list, such as one holding a single scope id.
            return this.AllowedScopes != null && !this.AllowedScopes.Any();
        }

        public override string ToString()
        {
            // An empty allowed list joins to an empty string, and two ids print as the two Guids
            // separated by a comma.
            return this.HasFullAccess() ? "all scopes" : string.Join(",", this.AllowedScopes);
        }
    }
}
