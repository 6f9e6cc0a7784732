using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using Obrotro.Fma.Sdk.Utilities;

    /// <summary>
    /// Stubbing out the actual delegated administration checks.
    /// This implements IDelegatedAdminProvider, but doesn't actually perform any checks on requests.
    /// </summary>
    public class StubbedDelegatedAdminProvider : IDelegatedAdminProvider
    {
        /// <summary>
        /// Every method only logs and grants; no request is ever denied by this class.
        /// </summary>
        private readonly IFmaLog log;

        /// <summary>
        /// Initializes a new instance of the <see cref="StubbedDelegatedAdminProvider"/> class.
        /// </summary>
        public StubbedDelegatedAdminProvider()
        {
            this.log = TypeResolver<ILoggerStore>.Instance.Base;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.DemandPermission" />
        /// </summary>
        public void DemandPermission(string operation)
        {
            this.log.TraceMsg("DemandPermission: operation = {0}", operation);
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.DemandPermission" />
        /// </summary>
        public void DemandPermission(string operation, ServiceRegistrationStates localAdminStates)
        {
            this.log.TraceMsg(
                "DemandPermission: operation = {0}, localAdminStates = {1}",
                operation,
                localAdminStates);
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.GetUserAdminType" />
        /// </summary>
        public int GetUserAdminType()
        {
            return 0;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.GetUserAdminTypeWithBearerToken" />
        /// </summary>
        public int GetUserAdminTypeWithBearerToken(string bearerToken)
        {
            // Only the first 10 characters of the token are logged. A null token throws here.
            log.TraceMsg("GetUserAdminTypeWithBearerToken: bearerToken = {0}", bearerToken.Substring(0, Math.Min(10, bearerToken.Length)));
            return 0;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.DemandScopePermissions" />
        /// </summary>
        public Guid[] DemandScopePermissions(string operation)
        {
            this.log.TraceMsg("DemandScopePermissions: operation = {0}", operation);

            return null; // null == unrestricted access
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.DemandScopePermissionsOperationScopes" />
        /// </summary>
        public OperationScopes DemandScopePermissionsOperationScopes(string operation)
        {
            this.log.TraceMsg("DemandScopePermissions: operation = {0}", operation);

            // Both scope sets are null, presumably read as full access; the check methods below
            // return plain null instead.
            return new OperationScopes(operation, null, null);
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.CheckScopePermissions" />
        /// </summary>
        public Guid[] CheckScopePermissions(string operation)
        {
            this.log.TraceMsg("CheckScopePermissions: operation = {0}", operation);

            return null; // null == unrestricted access
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.CheckScopePermissionsOperationScopes" />
        /// </summary>
        public OperationScopes CheckScopePermissionsOperationScopes(string operation)
        {
            this.log.TraceMsg("CheckScopePermissions: operation = {0}", operation);

            // Callers that call HasFullAccess on this result will get a NullReferenceException,
            // unlike with the real provider.
            return null; // null == unrestricted access
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.CheckScopePermissions" />
        /// </summary>
        public Guid[][] CheckScopePermissions(string[] operations)
        {
            // A null operations array throws from string.Join instead of ArgumentNullException.
            this.log.TraceMsg("CheckScopePermissions: operations = {0}", string.Join(",", operations));

            return null; // null == unrestricted access
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.CheckScopePermissionsOperationScopes" />
        /// </summary>
        public OperationScopes[] CheckScopePermissionsOperationScopes(string[] operations)
        {
            this.log.TraceMsg("CheckScopePermissions: operations = {0}", string.Join(",", operations));

            return null; // null == unrestricted access
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.LookupScope" />
        /// </summary>
        public bool LookupScope(string[] names, out ScopeReference[] scopes)
        {
            this.log.TraceMsg("LookupScope: names = {0}", string.Join(",", names));

            scopes = MockScopeReferences(names);
            return true;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.RetrieveScopes" />
        /// </summary>
        public bool RetrieveScopes(out ScopeReference[] scopes)
        {
            log.TraceMsg("RetrieveScopes");

            scopes = MockScopeReferences(new string[] { "mock1", "mock2" });
            return true;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.RunAs(string[], System.Action)" />
        /// </summary>
        public void RunAs(string[] sids, System.Action action)
        {
            // The SIDs are only logged and never applied, so identity checks made inside the
            // action are not changed.
            log.TraceMsg("RunAs: sids = {0}, action = {1}", string.Join(",", sids), action);
            action.Invoke();
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.RunAs{TResult}(string[], System.Func{TResult})" />
        /// </summary>
        public TResult RunAs<TResult>(string[] sids, System.Func<TResult> action)
        {
            log.TraceMsg("RunAs: sids = {0}, function = {1}", string.Join(",", sids), action);
            return action.Invoke();
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.CallerIsLocalAdmin" />
        /// </summary>
        public bool CallerIsLocalAdmin()
        {
            log.TraceMsg("CallerIsLocalAdmin");
            return true;
        }

        /// <summary>
        /// Each id comes from the first 16 bytes of the SHA-256 hash of the UTF-8 name, so the same
        /// name always gives the same Guid across calls and processes.
        /// </summary>
        private static ScopeReference[] MockScopeReferences(string[] names)
        {
            // The hash object is used from inside the Select, so ToArray must run before the using
            // block disposes it; a lazily returned query would fail.
            using (var hash = new SHA256Cng())
            {
                return
                    names.Select(name => new ScopeReference(new Guid(hash.ComputeHash(Encoding.UTF8.GetBytes(name)).Take(16).ToArray()), name))
                        .ToArray();
            }
        }

    }
}
