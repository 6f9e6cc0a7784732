/*
 * Pairs a scope's Guid with its name, both set once in the constructor and read-only afterwards;
 * it is the element type that LookupScope and RetrieveScopes return.
 */
namespace Obrotro.Fma.Sdk.DelegatedAdminInterfaces
{
    using System;

    /// <summary>A delegated-administration scope: its id and name.</summary>
    public class ScopeReference
    {
        public ScopeReference(Guid scopeId, string scopeName)
        {
            this.ScopeId = scopeId;
            this.ScopeName = scopeName;
        }

        public Guid ScopeId { get; }

        public string ScopeName { get; }
    }
}
