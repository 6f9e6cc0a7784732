/*
 * Authorizes calls to a service by asking the delegated admin service whether the caller may
 * perform named operations, either globally or per scope. It reaches that service through a client
 * wrapper built over the inter-service manager. Each check first reads a bearer token header from
 * the current WCF call, uses the token when one is present, and otherwise uses the caller's
 * Windows user and group SIDs. RunAs swaps a thread-static SID list in for the real identity while
 * a delegate runs, and both SID gathering and the local admin test honour it. Failures to reach
 * the service become AuthorizationFailureException, while a completed denial becomes
 * UnauthorizedAccessException, which the overload taking registration states may override for a
 * local administrator.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Generic delegate administrator provider to be used by FMA services on all machines.
    /// Contains methods to: check for access and scope reference lookup
    /// </summary>
    /// <remarks>
    /// MT - This class is thread safe
    /// </remarks>
    public class DelegatedAdminProvider : IDelegatedAdminProvider
    {
        /// <summary>
        /// List of SIDs the caller should be assumed to have when SDK authorization
        /// checks are performed, but only when "RunAs" has been called.
        ///
        /// This thread static member is set during a call and back to its original
        /// value once the call has returned. It hence maintains a stack of values
        /// if "RunAs" is called again during the call.
        ///
        /// This member defaults to null.
        /// </summary>
        [System.ThreadStatic]
        private static string[] runAsSids;

        /// <summary>
        /// Delegated Admin client object.
        /// </summary>
        private readonly DelegatedAdminApiClientWrapper dac;

        /// <summary>
        /// Log interface.
        /// </summary>
        private readonly IFmaLog log;

        /// <summary>
        /// Inter-service manager object.
        /// </summary>
        private readonly IInterServiceManager ism;

        /// <summary>
        /// Service type.
        /// </summary>
        private readonly string serviceType;
        /// <summary>
        /// Registration logic of the calling service, consulted only by the local-admin fallback in
        /// DemandPermission; the constructor accepts null, and null turns that fallback off.
        /// </summary>
        private readonly IRegistrationLogicBase logic;

        /// <summary>
        /// Constructor for DelegatedAdminProvider.
        /// </summary>
        /// <param name="serviceType">type of service calling this provider.</param>
        /// <param name="logic">registration logic for the calling service (can be null)</param>
        /// <param name="ism">service registration interface</param>
        /// <param name="log">log interface</param>
        public DelegatedAdminProvider(string serviceType, IRegistrationLogicBase logic, IInterServiceManager ism, IFmaLog log)
        {
            this.log = log;
            this.ism = ism;
            this.serviceType = serviceType;
            this.logic = logic;

            // The client wrapper shares the inter-service manager and log given here, so every
            // delegated admin request this provider makes goes through that ism; it is created
            // once and reused for all checks.
            dac = new DelegatedAdminApiClientWrapper(ism, log);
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
            return 0;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.DemandPermission" />
        /// </summary>
        public void DemandPermission(string operation)
        {
            // Left unassigned here; every path out of the try below either sets it through an out
            // argument or throws, which is what lets the check after the catches read it.
            bool hasPermission;

            try
            {
                // A bearer token header on the current call takes precedence: when present the
                // Windows identity is not consulted at all, and only when it is null is the SID
                // path below used.
                string bearerToken = WcfHelper.ReadBearerTokenHeader(log);
                if (bearerToken == null)
                {
                    // The list is either the RunAs override or the caller's user and group SIDs;
                    // an empty list is still sent when no Windows identity is available.
                    string[] sids = GetCurrentUserGroupSids();
                    // A false return is treated as a failed call and reported as
                    // AuthorizationFailureException, while a completed check that denies comes
                    // back as hasPermission false and is handled after the try.
                    if (!dac.CheckGlobalAccess(out hasPermission, sids, serviceType, operation))
                    {
                        string msg = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Failed to authorize operation {0}. CheckGlobalAccess failed.", operation);
                        log.TraceErr("DemandPermission: {0}", msg);
                        throw new AuthorizationFailureException(msg, operation);
                    }
                }
                else
                {
                    // The bearer-token variant sends the raw token in place of SIDs; a false
                    // return is handled exactly as on the SID path.
                    if (!dac.CheckGlobalAccessUsingBearerToken(out hasPermission, bearerToken, serviceType, operation))
                    {
                        string msg = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Failed to authorize operation {0}. CheckGlobalAccessUsingBearerToken failed.", operation);
                        log.TraceErr("DemandPermission: {0}", msg);
                        throw new AuthorizationFailureException(msg, operation);
                    }
                }
            }
            catch (InitializationException e)
            {
                // Each failure to reach the delegated admin service is rewrapped as
                // AuthorizationFailureException carrying the operation and the original exception,
                // so callers can tell it apart from an actual denial, which raises
                // UnauthorizedAccessException below.
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operation {0}. Inter-service manager not initialized.", operation);
                log.TraceErr("DemandPermission: {0}", msg);
                throw new AuthorizationFailureException(msg, operation, e);
            }
            catch (NoMatchingServiceInstanceException e)
            {
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operation {0}. Delegated Admin Service not registered.", operation);
                log.TraceErr("DemandPermission: {0}", msg);
                throw new AuthorizationFailureException(msg, operation, e);
            }
            catch (IncompatibleServiceGroupUidException e)
            {
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operation {0}. Failed to communicate with Delegated Admin Service.", operation);
                log.TraceErr("DemandPermission: {0}", msg);
                throw new AuthorizationFailureException(msg, operation, e);
            }
            catch (InterServiceManagerException e)
            {
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operation {0}. Failed ISM for communication with Delegated Admin Service.",
                    operation);
                log.TraceErr("DemandPermission: {0}", msg);
                throw new AuthorizationFailureException(msg, operation, e);
            }

            // Reached only when the check completed; a denial throws UnauthorizedAccessException,
            // the one exception type the two-argument overload catches to try its local admin
            // fallback.
            if (!hasPermission)
            {
                log.TraceErr("DemandPermission: Operation '{0}' is not permitted", operation);
                throw new System.UnauthorizedAccessException(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "Operation is not permitted {0}", operation));
            }
            else
            {
                log.TraceMsg("DemandPermission: Operation '{0}' is permitted", operation);
            }
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.DemandPermission" />
        /// </summary>
        public void DemandPermission(string operation, ServiceRegistrationStates localAdminStates)
        {
            // Runs the normal delegated check first; only UnauthorizedAccessException, meaning a
            // completed check that denied, leads to the fallback, so AuthorizationFailureException
            // from an unreachable service propagates unchanged.
            try
            {
                DemandPermission(operation);
            }
            catch (System.UnauthorizedAccessException)
            {
                // after checking admin permissions, fall back to testing for local admin permissions
                if (this.logic != null && CallerIsLocalAdmin())
                {
                    // The registration state must be neither None nor Pending, and every flag set
                    // in it must also be set in localAdminStates. For example, with a state
                    // holding flags A and C and a mask of A and B, state & mask is A, which
                    // differs from the state, so the denial stands; a state of A alone would pass.
                    ServiceRegistrationStates state = logic.GetRegistrationState();
                    if (state != ServiceRegistrationStates.None
                        && state != ServiceRegistrationStates.Pending
                        && (state & localAdminStates) == state)
                    {
                        log.TraceMsg("{0}: local admin performing operation", operation);
                        return;
                    }
                }

                // any exceptions are re-thrown
                throw;
            }
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.DemandScopePermissions" />
        /// </summary>
        public System.Guid[] DemandScopePermissions(string operation)
        {
            // A null result means full access for the operation, so only a non-null empty array
            // counts as denial; a non-empty array lists the scope ids the caller may act on.
            System.Guid[] ids = CheckScopePermissions(operation);

            // no allow access
            if (ids != null && ids.Length == 0)
            {
                log.TraceErr("DemandScopePermissions: Operation '{0}' is not permitted", operation);
                throw new System.UnauthorizedAccessException(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "Operation is not permitted {0}", operation));
            }

            return ids;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.DemandScopePermissionsOperationScopes" />
        /// </summary>
        public OperationScopes DemandScopePermissionsOperationScopes(string operation)
        {
            // The result is dereferenced directly, so this relies on the array overload yielding a
            // non-null entry for the operation; denial is decided by HasNoPermissions rather than
            // by an empty array.
            OperationScopes ids = CheckScopePermissionsOperationScopes(operation);

            // no allow access
            if (ids.HasNoPermissions())
            {
                log.TraceErr("DemandScopePermissionsOperationScopes: Operation '{0}' is not permitted", operation);
                throw new System.UnauthorizedAccessException(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "Operation is not permitted {0}", operation));
            }

            return ids;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.CheckScopePermissions" />
        /// </summary>
        public System.Guid[] CheckScopePermissions(string operation)
        {
            // Wraps the single operation in a one-element array and returns element 0, so
            // validation and all error handling come from the array overload; a null operation
            // raises ArgumentException there.
            return this.CheckScopePermissions(new[] { operation })[0];
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.CheckScopePermissionsOperationScopes" />
        /// </summary>
        public OperationScopes CheckScopePermissionsOperationScopes(string operation)
        {
            // Same one-element wrapping as the Guid form, returning the OperationScopes at index
            // 0.
            return this.CheckScopePermissionsOperationScopes(new[] { operation })[0];
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.CheckScopePermissions" />
        /// </summary>
        public System.Guid[][] CheckScopePermissions(string[] operations)
        {
            // Validation runs before any identity or token lookup: a null array gives
            // ArgumentNullException, while an empty array or any null element gives
            // ArgumentException.
            if (operations == null)
            {
                throw new System.ArgumentNullException("operations");
            }

            if (operations.Length == 0 || operations.Any(o => o == null))
            {
                throw new System.ArgumentException("Invalid operations specified");
            }

            OperationScopes[] opScopes;

            try
            {
                // Same token-or-SID choice as DemandPermission, but one batched request covers
                // every operation.
                string bearerToken = WcfHelper.ReadBearerTokenHeader(log);
                if (bearerToken == null)
                {
                    string[] sids = GetCurrentUserGroupSids();
                    if (!dac.CheckScopeAccessMultiple(out opScopes, sids, serviceType, operations))
                    {
                        string scopesAsString = string.Join(",", operations);
                        string msg = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Failed to authorize operations {0}. CheckScopeAccessMultiple call failed.", scopesAsString);
                        log.TraceErr("CheckScopePermissions: {0}", msg);
                        // The exception carries only the first operation's name, while the message
                        // lists them all joined by commas, for example "read,write".
                        throw new AuthorizationFailureException(msg, operations[0]);
                    }
                }
                else
                {
                    if (!dac.CheckScopeAccessMultipleUsingBearerToken(out opScopes, bearerToken, serviceType, operations))
                    {
                        string scopesAsString = string.Join(",", operations);
                        string msg = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Failed to authorize operations {0}. CheckScopeAccessMultipleUsingBearerToken call failed.",
                            scopesAsString);
                        log.TraceErr("CheckScopePermissions: {0}", msg);
                        throw new AuthorizationFailureException(msg, operations[0]);
                    }
                }
            }
            catch (InitializationException e)
            {
                // As in DemandPermission, transport and registration failures are wrapped with the
                // original as inner exception, here naming every requested operation in the
                // message.
                string scopesAsString = string.Join(",", operations);
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operations {0}. Inter-service manager not initialized.", scopesAsString);
                log.TraceErr("CheckScopePermissions: {0}", msg);
                throw new AuthorizationFailureException(msg, operations[0], e);
            }
            catch (NoMatchingServiceInstanceException e)
            {
                string scopesAsString = string.Join(",", operations);
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operations {0}. Delegated Admin Service not registered.", scopesAsString);
                log.TraceErr("CheckScopePermissions: {0}", msg);
                throw new AuthorizationFailureException(msg, operations[0], e);
            }
            catch (IncompatibleServiceGroupUidException e)
            {
                string scopesAsString = string.Join(",", operations);
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operations {0}. Failed to communicate with Delegated Admin Service.", scopesAsString);
                log.TraceErr("CheckScopePermissions: {0}", msg);
                throw new AuthorizationFailureException(msg, operations[0], e);
            }
            catch (InterServiceManagerException e)
            {
                string scopesAsString = string.Join(",", operations);
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operations {0}. Failed ISM for communication with Delegated Admin Service.",
                    scopesAsString);
                log.TraceErr("CheckScopePermissions: {0}", msg);
                throw new AuthorizationFailureException(msg, operations[0], e);
            }

            // Converts each OperationScopes into the Guid form, position for position: full access
            // becomes null and anything else becomes a copy of AllowedScopes, where an empty copy
            // is what DemandScopePermissions reads as denial.
            System.Guid[][] opsScopes = new System.Guid[opScopes.Length][];

            for (int i = 0; i < opScopes.Length; i++)
            {
                OperationScopes opScope = opScopes[i];
                log.TraceMsg("CheckScopePermissions('{0}')", opScope);
                if (opScope.HasFullAccess())
                {
                    opsScopes[i] = null;
                }
                else
                {
                    opsScopes[i] = opScope.AllowedScopes.ToArray();
                }
            }

            return opsScopes;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.CheckScopePermissionsOperationScopes" />
        /// </summary>
        public OperationScopes[] CheckScopePermissionsOperationScopes(string[] operations)
        {
            // Same validation and same batched delegated admin request as the Guid overload; here
            // the OperationScopes results are returned as they came, with only logging applied.
            if (operations == null)
            {
                throw new System.ArgumentNullException("operations");
            }

            if (operations.Length == 0 || operations.Any(o => o == null))
            {
                throw new System.ArgumentException("Invalid operations specified");
            }

            OperationScopes[] opScopes;

            try
            {
                string bearerToken = WcfHelper.ReadBearerTokenHeader(log);
                if (bearerToken == null)
                {
                    string[] sids = GetCurrentUserGroupSids();
                    if (!dac.CheckScopeAccessMultiple(out opScopes, sids, serviceType, operations))
                    {
                        string scopesAsString = string.Join(",", operations);
                        string msg = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Failed to authorize operations {0}. CheckScopeAccessMultiple call failed.", scopesAsString);
                        log.TraceErr("CheckScopePermissionsOperationScopes: {0}", msg);
                        throw new AuthorizationFailureException(msg, operations[0]);
                    }
                }
                else
                {
                    if (!dac.CheckScopeAccessMultipleUsingBearerToken(out opScopes, bearerToken, serviceType, operations))
                    {
                        string scopesAsString = string.Join(",", operations);
                        string msg = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Failed to authorize operations {0}. CheckScopeAccessMultipleUsingBearerToken call failed.",
                            scopesAsString);
                        log.TraceErr("CheckScopePermissionsOperationScopes: {0}", msg);
                        throw new AuthorizationFailureException(msg, operations[0]);
                    }
                }
            }
            catch (InitializationException e)
            {
                string scopesAsString = string.Join(",", operations);
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operations {0}. Inter-service manager not initialized.", scopesAsString);
                log.TraceErr("CheckScopePermissionsOperationScopes: {0}", msg);
                throw new AuthorizationFailureException(msg, operations[0], e);
            }
            catch (NoMatchingServiceInstanceException e)
            {
                string scopesAsString = string.Join(",", operations);
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operations {0}. Delegated Admin Service not registered.", scopesAsString);
                log.TraceErr("CheckScopePermissionsOperationScopes: {0}", msg);
                throw new AuthorizationFailureException(msg, operations[0], e);
            }
            catch (IncompatibleServiceGroupUidException e)
            {
                string scopesAsString = string.Join(",", operations);
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operations {0}. Failed to communicate with Delegated Admin Service.", scopesAsString);
                log.TraceErr("CheckScopePermissionsOperationScopes: {0}", msg);
                throw new AuthorizationFailureException(msg, operations[0], e);
            }
            catch (InterServiceManagerException e)
            {
                string scopesAsString = string.Join(",", operations);
                string msg = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to authorize operations {0}. Failed ISM for communication with Delegated Admin Service.",
                    scopesAsString);
                log.TraceErr("CheckScopePermissionsOperationScopes: {0}", msg);
                throw new AuthorizationFailureException(msg, operations[0], e);
            }

            // Walks by operation index and reads opScopes at the same index, so it relies on the
            // client returning one entry per requested operation in request order; the loop only
            // logs and uses TraceErr for denied entries without throwing.
            for (int i = 0; i < operations.Length; i++)
            {
                var opScopesEntry = opScopes[i];
                if (opScopesEntry.HasFullAccess())
                {
                    log.TraceMsg("CheckScopePermissionsOperationScopes('{0}') returning unrestricted", operations[i]);
                }
                else if (opScopesEntry.HasNoPermissions())
                {
                    log.TraceErr("CheckScopePermissionsOperationScopes('{0}') returning permission denied", operations[i]);
                }
                else
                {
                    log.TraceMsg("CheckScopePermissionsOperationScopes('{0}') returning {1} permissions", operations[i], opScopesEntry);
                }
            }

            return opScopes;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.LookupScope" />
        /// </summary>
        public bool LookupScope(string[] names, out ScopeReference[] scopes)
        {
            // check the input parameter for 'null'
            if (names == null)
            {
                // A null array throws, unlike the unregistered or unavailable cases below, which
                // are reported through a false return.
                throw new System.ArgumentNullException("names");
            }

            // basic method return and logging assumptions
            bool returnValue = false;
            // scopes stays null on every false return, so callers must check the return value
            // before using it.
            scopes = null;

            // sanity check: if nothing was provided; we're done
            if (names.Length == 0)
            {
                // An empty request succeeds without contacting any service and yields an empty
                // array, not null.
                returnValue = true;
                scopes = System.Array.Empty<ScopeReference>();
            }
            else if (this.ism.Initialized && this.ism.IsThisMachineRegistered())
            {
                // The delegated admin service is queried only once the inter-service manager is
                // initialized and this machine is registered; otherwise the method logs and
                // returns false.
                try
                {
                    scopes = this.dac.LookupScope(names);
                    // A null answer from the client is treated as a failed call, giving false.
                    if (scopes != null)
                    {
                        returnValue = true;
                    }
                    else
                    {
                        this.log.TraceErr("LookupScope: DAS.LookupScope() call failed");
                    }
                }
                catch (NoMatchingServiceInstanceException)
                {
                    // A missing delegated admin service is logged and becomes a false return;
                    // other exceptions from the client are not caught here.
                    this.log.TraceErr("LookupScope: No Delegated Admin Service registered with CCS");
                }
            }
            else
            {
                this.log.TraceErr("LookupScope: Not registered with CCS");
            }

            return returnValue;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.RetrieveScopes" />
        /// </summary>
        public bool RetrieveScopes(out ScopeReference[] scopes)
        {
            // basic method return and logging assumptions
            bool returnValue = false;
            scopes = null;

            // Same preconditions and null handling as LookupScope, but the whole scope list is
            // requested with no names.
            if (this.ism.Initialized && this.ism.IsThisMachineRegistered())
            {
                try
                {
                    scopes = this.dac.RetrieveScopes();
                    if (scopes != null)
                    {
                        returnValue = true;
                    }
                    else
                    {
                        this.log.TraceErr("RetrieveScopes: DAS.RetrieveScopes() call failed");
                    }
                }
                catch (NoMatchingServiceInstanceException)
                {
                    this.log.TraceErr("RetrieveScopes: No Delegated Admin Service registered with CCS");
                }
            }
            else
            {
                this.log.TraceErr("RetrieveScopes: Not registered with CCS");
            }

            return returnValue;
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.RunAs(string[], System.Action)" />
        /// </summary>
        public void RunAs(string[] sids, System.Action action)
        {
            // sids must be non-null; an empty array is allowed and makes the caller look like a
            // user with no SIDs, because a non-null runAsSids replaces the real identity.
            if (sids == null)
            {
                throw new System.ArgumentNullException("sids");
            }

            // Saving the previous value and restoring it in finally makes nested RunAs calls on
            // one thread behave like a stack: after an inner call returns or throws, the outer
            // override is in force again. Because the field is thread-static, work the action
            // hands to other threads does not see the override.
            var oldRunAsSids = runAsSids;
            try
            {
                runAsSids = sids;
                action.Invoke();
            }
            finally
            {
                runAsSids = oldRunAsSids;
            }
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.RunAs{TResult}(string[], System.Func{TResult})" />
        /// </summary>
        public TResult RunAs<TResult>(string[] sids, System.Func<TResult> action)
        {
            if (sids == null)
            {
                throw new System.ArgumentNullException("sids");
            }

            // Same save, set and restore as the Action overload, returning the function's result
            // once the previous SIDs are back in place.
            var oldRunAsSids = runAsSids;
            try
            {
                runAsSids = sids;
                return action.Invoke();
            }
            finally
            {
                runAsSids = oldRunAsSids;
            }
        }

        /// <summary>
        /// See <see cref="IDelegatedAdminProvider.CallerIsLocalAdmin" />
        /// </summary>
        public bool CallerIsLocalAdmin()
        {
            // Under RunAs the decision rests only on the supplied SIDs: the caller counts as local
            // admin when one of them matches the well-known BUILTIN Administrators group SID,
            // compared ordinally ignoring case, and the real Windows identity is not consulted.
            if (runAsSids != null)
            {
                string builtinAdmin = new
                    SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
                return runAsSids.Any(s => s.Equals(builtinAdmin, System.StringComparison.OrdinalIgnoreCase));
            }

            WindowsIdentity windowsIdentity;
            // Inside a WCF call the identity comes from the service security context, which may be
            // null and is guarded by the null-conditional; outside one it comes from the thread
            // principal, and the cast yields null for a non-Windows identity.
            if (OperationContext.Current != null)
            {
                windowsIdentity = OperationContext.Current.ServiceSecurityContext?.WindowsIdentity;
            }
            else
            {
                windowsIdentity = Thread.CurrentPrincipal.Identity as WindowsIdentity;
            }

            // Without a Windows identity the answer is false; otherwise role membership is checked
            // through WindowsPrincipal.
            return (windowsIdentity != null
                    && new WindowsPrincipal(windowsIdentity)
                            .IsInRole(WindowsBuiltInRole.Administrator));
        }

        /// <summary>
        /// Returns the list of current users SIDs
        /// </summary>
        public static string[] GetCurrentUserGroupSids()
        {
            // The RunAs override is returned as given, with no duplicates removed and nothing from
            // the real identity added.
            if (runAsSids != null)
            {
                return runAsSids;
            }

            List<string> sids = new List<string>();

            WindowsIdentity windowsIdentity;

            // The identity source follows the same WCF-then-thread-principal order as
            // CallerIsLocalAdmin.
            if (OperationContext.Current != null)
            {
                windowsIdentity = OperationContext.Current.ServiceSecurityContext?.WindowsIdentity;
            }
            else
            {
                windowsIdentity = Thread.CurrentPrincipal.Identity as WindowsIdentity;
            }

            // If there is no identity, no user SID or no group list, nothing is added and an empty
            // array is returned rather than null.
            if (windowsIdentity?.User != null && windowsIdentity.Groups != null)
            {
                // Check the outer token identitys and all the groups (including nested ones)
                sids.Add(windowsIdentity.User.ToString());

                foreach (IdentityReference group in windowsIdentity.Groups)
                {
                    // Only groups that can be translated to a SecurityIdentifier are included,
                    // each added in SID string form so it matches the format of the user entry.
                    if (group.IsValidTargetType(typeof(SecurityIdentifier)))
                    {
                        SecurityIdentifier sid = (SecurityIdentifier)@group.Translate(typeof(SecurityIdentifier));
                        sids.Add(sid.ToString());
                    }
                }
            }

            // Distinct drops repeated SID strings, so a SID that appears more than once is sent
            // only once.
            return sids.Distinct().ToArray();
        }
    }
}
