using System;
using System.Linq;
using System.ServiceModel;
using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.InterService.DelegatedAdminApi.V1;
using Obrotro.InterService.DelegatedAdminApi.V2;
using Obrotro.InterService.DelegatedAdminApi.V3;
using Obrotro.InterService.DelegatedAdminApi.V4;
using ScopeReference = Obrotro.Fma.Sdk.DelegatedAdminInterfaces.ScopeReference;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Wraps the delegated admin API client allowing for a fallback to V1/V2 in the event that
    /// a V3 method is not available.
    /// </summary>
    public class DelegatedAdminApiClientWrapper
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DelegatedAdminApiClientWrapper"/> class
        /// </summary>
        /// <param name="ism">Inter-Service Manager</param>
        /// <param name="logger">The logger</param>
        public DelegatedAdminApiClientWrapper(IInterServiceManager ism, IFmaLog logger)
        {
            this.Log = logger;
            // All four clients are created up front, and each public method tries V4 first and
            // falls back to an older version only when no V4 instance is found.
            this.DacV1 = new DelegatedAdminApiV1Client(ism);
            this.DacV2 = new DelegatedAdminApiV2Client(ism);
            this.DacV3 = new DelegatedAdminApiV3Client(ism);
            this.DacV4 = new DelegatedAdminApiV4Client(ism);
        }

        private DelegatedAdminApiV1Client DacV1 { get; }

        private DelegatedAdminApiV2Client DacV2 { get; }

        private DelegatedAdminApiV3Client DacV3 { get; }

        private DelegatedAdminApiV4Client DacV4 { get; }

        private IFmaLog Log { get; }

        private static OperationScopes ToOperationScopes(OperationScopesModel model)
        {
            return new OperationScopes(model.Operation, model.AllowedScopes, model.RejectedScopes);
        }

        /// <summary>
        /// Older interfaces return only allowed scope ids, so the operation name is left empty and
        /// there are no rejected scopes.
        /// </summary>
        private static OperationScopes ToOperationScopes(Guid[] scopes)
        {
            return new OperationScopes(string.Empty, scopes, null);
        }

        /// <summary>
        /// Fetches the scopes instances for the scope names provided
        /// </summary>
        /// <param name="names">Scope Names</param>
        /// <returns>Scope Instances</returns>
        /// <exception cref="FaultException{ExceptionDetail}">Thrown if the service call failed</exception>
        public ScopeReference[] LookupScope(string[] names)
        {
            try
            {
                // A false result from V4 does not trigger the fallback; it goes straight to V1,
                // whose result then decides. Only NoMatchingServiceInstanceException from V4 is
                // caught, and other failures propagate.
                if (this.DacV4.LookupScope(out var scopes, names))
                {
                    // Null entries are kept as null so the output array stays index-aligned with
                    // the requested names.
                    return scopes.Select(s => s == null ? null : new ScopeReference(s.ScopeId, s.ScopeName)).ToArray();
                }
            }
            catch (NoMatchingServiceInstanceException exception)
            {
                this.Log.TraceMsg("LookupScopeV4: Failed. Attempting v1 interface. Error was: {0}", exception);
            }

            if (this.DacV1.LookupScope(out var scopesV1, names))
            {
                return scopesV1.Select(s => s == null ? null : new ScopeReference(s.ScopeId, s.ScopeName)).ToArray();
            }

            // Null signals failure to the caller, distinct from an empty array of scopes.
            this.Log.TraceErr("LookupScopeV1: DAS.LookupScope() call failed.");
            return null;
        }

        /// <summary>
        /// Fetches all scopes defined in the database
        /// </summary>
        /// <returns>All scopes</returns>
        /// <exception cref="FaultException{ExceptionDetail}">Thrown if the service call failed</exception>
        public ScopeReference[] RetrieveScopes()
        {
            try
            {
                if (this.DacV4.RetrieveScopes(out var scopes))
                {
                    // Unlike LookupScope, entries are not null-checked here, so a null entry in
                    // the result would throw.
                    return scopes.Select(s => new ScopeReference(s.ScopeId, s.ScopeName)).ToArray();
                }
            }
            catch (NoMatchingServiceInstanceException exception)
            {
                this.Log.TraceMsg("RetrieveScopesV4: Failed. Attempting v1 interface. Error was: {0}", exception);
            }

            if (this.DacV1.RetrieveScopes(out var scopesV1))
            {
                return scopesV1.Select(s => new ScopeReference(s.ScopeId, s.ScopeName)).ToArray();
            }

            this.Log.TraceErr("RetrieveScopesV1: DAS.RetrieveScopes() call failed.");
            return null;
        }

        /// <summary>
        /// Checks if any of the listed users are in the Default Access or a custom administrator
        /// </summary>
        /// <param name="sids">SIDs of the users</param>
        /// <returns>
        /// 0 if none of the users are in Delegated Administration,
        /// 1 if one is in Default Admin or Direct Access,
        /// 2 if one is in a custom admin role
        /// </returns>
        /// <exception cref="FaultException{ExceptionDetail}">Thrown if the service call failed</exception>
        public int GetUserAdminType(string[] sids)
        {
            try
            {
                // The fallback for the admin type goes to V3, the oldest interface offering this
                // call.
                return this.DacV4.GetUserAdminType(sids);
            }
            catch (NoMatchingServiceInstanceException exception)
            {
                this.Log.TraceMsg("GetUserAdminType V4: Failed. Attempting v3 interface. Error was: {0}", exception);
            }

            return this.DacV3.GetUserAdminType(sids);
        }

        /// <summary>
        /// Retrieves the user admin type associated with the provided bearer token
        /// </summary>
        /// <param name="bearerToken">The bearer token.</param>
        /// <returns>
        /// 0 if none of the users are in Delegated Administration,
        /// 1 if one is in Default Admin or Direct Access,
        /// 2 if one is in a custom admin role.
        /// </returns>
        /// <exception cref="EndpointNotFoundException">Endpoint not found.</exception>
        /// <exception cref="FaultException{ExceptionDetail}">Delegated Administration Service v3 not found.</exception>
        public int GetUserAdminTypeWithBearerToken(string bearerToken)
        {
            try
            {
                return this.DacV4.GetUserAdminTypeWithBearerToken(bearerToken);
            }
            catch (NoMatchingServiceInstanceException exception)
            {
                this.Log.TraceMsg("GetUserAdminTypeWithBearerToken V4: Failed. Attempting v3 interface. Error was: {0}", exception);
            }

            return this.DacV3.GetUserAdminTypeWithBearerToken(bearerToken);
        }

        /// <summary>
        /// Checks if any of the SIDs listed is a Full or Read Only admin
        /// </summary>
        /// <param name="accessGranted">Set to true if one or more of the sid has a elevated access</param>
        /// <param name="sids">sids to check</param>
        /// <param name="serviceType">The type of service (ServiceConstant) that defines the product</param>
        /// <param name="operation">The feature being accessed</param>
        /// <returns>Whether the call succeeded</returns>
        /// <exception cref="FaultException{ExceptionDetail}">Thrown if the service call failed</exception>
        public bool CheckGlobalAccess(out bool accessGranted, string[] sids, string serviceType, string operation)
        {
            try
            {
                return this.DacV4.CheckGlobalAccess(out accessGranted, sids, serviceType, operation);
            }
            catch (NoMatchingServiceInstanceException exception)
            {
                this.Log.TraceMsg("CheckGlobalAccess V4: Failed. Attempting v1 interface. Error was: {0}", exception);
            }

            // The out value is always assigned by whichever interface answers, so callers need no
            // default.
            return this.DacV1.CheckGlobalAccess(
                out accessGranted,
                sids,
                serviceType,
                operation);
        }

        /// <summary>
        /// Checks satisfaction of given criteria by one or more sids, and gets a listing of scopes
        /// with the included and excluded scope ids
        /// </summary>
        /// <param name="unrestrictedAccessGranted">Set to true if the sids listed have unrestricted access</param>
        /// <param name="operationScopes">The included and excluded scopes for the operation</param>
        /// <param name="sids">sids to check</param>
        /// <param name="serviceType">The type of service (ServiceConstant) that defines the product</param>
        /// <param name="operation">The feature being accessed</param>
        /// <returns>Whether the call succeeded</returns>
        /// <exception cref="FaultException{ExceptionDetail}">Thrown if the service call failed</exception>
        public bool CheckScopeAccess(
            out bool unrestrictedAccessGranted,
            out OperationScopes operationScopes,
            string[] sids,
            string serviceType,
            string operation)
        {
            try
            {
                // Only V4 reports rejected scopes; the V1 fallback below can report allowed scopes
                // only.
                var success = this.DacV4.CheckScopeAccessWithExcluded(
                    out unrestrictedAccessGranted,
                    out var scopesModel,
                    sids,
                    serviceType,
                    operation);
                // The model is dereferenced without a null check, so this relies on V4 always
                // returning one when the call completes.
                operationScopes = new OperationScopes(operation, scopesModel.AllowedScopes, scopesModel.RejectedScopes);
                return success;
            }
            catch (NoMatchingServiceInstanceException exception)
            {
                this.Log.TraceMsg("CheckScopeAccessWithExcluded: Failed. Attempting v1 interface. Error was: {0}", exception);
            }

            var returnValue = this.DacV1.CheckScopeAccess(
                out unrestrictedAccessGranted,
                out var scopes,
                sids,
                serviceType,
                operation);
            // A rejected-scope list of null from V1 means exclusions are unknown, not that there
            // are none.
            operationScopes = new OperationScopes(operation, scopes, null);
            return returnValue;
        }

        /// <summary>
        /// Like CheckScopeAccess, but for multiple operations
        /// </summary>
        /// <param name="operationsScopes">The included and excluded scopes for each operation</param>
        /// <param name="sids">sids to check</param>
        /// <param name="serviceType">The type of service (ServiceConstant) that defines the product</param>
        /// <param name="operations">The feature being accessed</param>
        /// <returns>Whether the call succeeded</returns>
        /// <exception cref="FaultException{ExceptionDetail}">Thrown if the service call failed</exception>
        public bool CheckScopeAccessMultiple(
            out OperationScopes[] operationsScopes,
            string[] sids,
            string serviceType,
            string[] operations)
        {
            try
            {
                var success = this.DacV4.CheckScopeAccessMultipleWithExcluded(out var scopesModels, sids, serviceType, operations);
                // A null model array passes through as null instead of throwing, leaving success
                // to tell the caller what happened.
                operationsScopes = scopesModels?.Select(ToOperationScopes).ToArray();
                return success;
            }
            catch (NoMatchingServiceInstanceException exception)
            {
                this.Log.TraceMsg("CheckScopeAccessWithExcluded: Failed. Attempting v1 interface. Error was: {0}", exception);
            }

            var returnValue = this.DacV1.CheckScopeAccessMultiple(out var scopes, sids, serviceType, operations);
            // Each V1 entry is a bare array of scope ids and is mapped through the Guid overload,
            // so the per-operation names come back empty.
            operationsScopes = scopes?.Select(ToOperationScopes).ToArray();
            return returnValue;
        }

        /// <summary>
        /// Checks if the credentials in the specified bearer token are a Full or Read Only admin
        /// </summary>
        /// <param name="accessGranted">Set to true if one or more of the sid has a elevated access</param>
        /// <param name="bearerToken">The bearer token, which must be an Active Directory domain user's token</param>
        /// <param name="serviceType">The type of service (ServiceConstant) that defines the product</param>
        /// <param name="operation">The feature being accessed</param>
        /// <returns>Whether the call succeeded</returns>
        /// <exception cref="EndpointNotFoundException">Endpoint not found.</exception>
        /// <exception cref="FaultException{ExceptionDetail}">Delegated Administration Service v3 not found.</exception>
        public bool CheckGlobalAccessUsingBearerToken(out bool accessGranted, string bearerToken, string serviceType, string operation)
        {
            try
            {
                return this.DacV4.CheckGlobalAccessUsingBearerToken(out accessGranted, bearerToken, serviceType, operation);
            }
            catch (NoMatchingServiceInstanceException exception)
            {
                this.Log.TraceMsg("CheckGlobalAccessUsingBearerToken V4: Failed. Attempting v2 interface. Error was: {0}", exception);
            }

            // Bearer-token checks fall back to V2, the oldest interface that accepts a token.
            return this.DacV2.CheckGlobalAccessUsingBearerToken(
                out accessGranted,
                bearerToken,
                serviceType,
                operation);
        }

        /// <summary>
        /// Checks satisfaction of given criteria by the credentials in the specified bearer token, and gets a listing of scopes
        /// </summary>
        /// <param name="unrestrictedAccessGranted">Set to true if one or more of the sid has a elevated access</param>
        /// <param name="scopes">The scopes. May be null if unrestrictedAccessGranted is true</param>
        /// <param name="bearerToken">The bearer token, which must be an Active Directory domain user's token</param>
        /// <param name="serviceType">The type of service (ServiceConstant) that defines the product</param>
        /// <param name="operation">The feature being accessed</param>
        /// <returns>Whether the call succeeded</returns>
        /// <exception cref="FaultException{ExceptionDetail}">Thrown if the service call failed</exception>
        public bool CheckScopeAccessUsingBearerToken(
            out bool unrestrictedAccessGranted,
            out Guid[] scopes,
            string bearerToken,
            string serviceType,
            string operation)
        {
            try
            {
                // Scopes come straight from the service and may be null when unrestricted access
                // is granted.
                return this.DacV4.CheckScopeAccessUsingBearerToken(
                    out unrestrictedAccessGranted,
                    out scopes,
                    bearerToken,
                    serviceType,
                    operation);
            }
            catch (NoMatchingServiceInstanceException exception)
            {
                this.Log.TraceMsg("CheckGlobalAccessUsingBearerToken V4: Failed. Attempting v2 interface. Error was: {0}", exception);
            }

            return this.DacV2.CheckScopeAccessUsingBearerToken(
                out unrestrictedAccessGranted,
                out scopes,
                bearerToken,
                serviceType,
                operation);
        }

        /// <summary>
        /// Like CheckScopeAccess, but used with a bearer token
        /// </summary>
        /// <param name="operationScopes">The individual operation scopes. May be null if unrestrictedAccessGranted is true</param>
        /// <param name="bearerToken">The bearer token, which must be an Active Directory domain user's token</param>
        /// <param name="serviceType">The type of service (ServiceConstant) that defines the product</param>
        /// <param name="operations">The feature being accessed</param>
        /// <returns>Whether the call succeeded</returns>
        /// <exception cref="FaultException{ExceptionDetail}">Thrown if the service call failed</exception>
        public bool CheckScopeAccessMultipleUsingBearerToken(
            out OperationScopes[] operationScopes,
            string bearerToken,
            string serviceType,
            string[] operations)
        {
            try
            {
                var success = this.DacV4.CheckScopeAccessMultipleUsingBearerTokenWithExcluded(
                    out var scopesModels,
                    bearerToken,
                    serviceType,
                    operations);
                operationScopes = scopesModels?.Select(ToOperationScopes).ToArray();
                return success;
            }
            catch (NoMatchingServiceInstanceException exception)
            {
                this.Log.TraceMsg("CheckScopeAccessWithExcluded: Failed. Attempting v1 interface. Error was: {0}", exception);
            }

            // The V2 fallback returns allowed scope ids only, with no operation names or
            // exclusions.
            var returnValue = this.DacV2.CheckScopeAccessMultipleUsingBearerToken(out var scopes, bearerToken, serviceType, operations);
            operationScopes = scopes?.Select(ToOperationScopes).ToArray();
            return returnValue;
        }
    }
}
