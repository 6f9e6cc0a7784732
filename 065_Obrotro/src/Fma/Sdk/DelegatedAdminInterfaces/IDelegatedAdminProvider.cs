/*
 * Offers each scope query in two result shapes, raw Guid arrays or OperationScopes, each with a
 * single-operation and a batch overload. It also provides scope lookup by name, local-admin
 * detection and running a delegate under a list of SIDs.
 */
namespace Obrotro.Fma.Sdk.DelegatedAdminInterfaces
{
    using System;
    using Obrotro.Fma.Sdk.Utilities.Service;

    /// <summary>
    /// Permission checks of a caller against the Delegated Admin service: DelegatedAdminProvider makes them,
    /// StubbedDelegatedAdminProvider allows everything.
    /// </summary>
    public interface IDelegatedAdminProvider
    {
        void DemandPermission(string operation);

        void DemandPermission(string operation, ServiceRegistrationStates localAdminStates);

        int GetUserAdminType();

        int GetUserAdminTypeWithBearerToken(string bearerToken);

        Guid[] DemandScopePermissions(string operation);

        OperationScopes DemandScopePermissionsOperationScopes(string operation);

        Guid[] CheckScopePermissions(string operation);

        OperationScopes CheckScopePermissionsOperationScopes(string operation);

        Guid[][] CheckScopePermissions(string[] operations);

        OperationScopes[] CheckScopePermissionsOperationScopes(string[] operations);

        /// <summary>
        /// The bool reports the outcome while the scopes arrive through the out parameter, which C#
        /// requires every implementation to assign.
        /// </summary>
        bool LookupScope(string[] names, out ScopeReference[] scopes);

        bool RetrieveScopes(out ScopeReference[] scopes);

        void RunAs(string[] sids, Action action);

        /// <summary>
        /// Generic counterpart of RunAs that passes back whatever the delegate returns.
        /// </summary>
        TResult RunAs<TResult>(string[] sids, Func<TResult> action);

        bool CallerIsLocalAdmin();
    }
}
