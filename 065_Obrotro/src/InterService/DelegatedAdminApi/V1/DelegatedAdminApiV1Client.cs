/*
 * Client for the version 1 delegated administration inter-service contract, built on a proxy
 * obtained from the inter-service manager. Every operation goes through the proxy's CallAndRetry.
 * Because lambdas cannot capture out parameters, each out value is first written to a local inside
 * the lambda and copied to the caller's out parameter after the call returns. The return value of
 * each call is passed back unchanged.
 */
namespace Obrotro.InterService.DelegatedAdminApi.V1 {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class DelegatedAdminApiV1Client : IDelegatedAdminApiV1 {
        private readonly Obrotro.Fma.Sdk.InterServiceManager.WcfClientBase<IDelegatedAdminApiV1> proxy;

        /// <summary>
        /// Write-only; the headers are forwarded to the proxy and apply to its later calls.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.ServiceModel.Channels.MessageHeader> ExtraHeadersToSend {
            set { proxy.ExtraHeadersToSend = value; }
        }

        public DelegatedAdminApiV1Client(Obrotro.Fma.Sdk.InterServiceManager.IInterServiceManager ism) {
            // The client is fixed to service "Admin", endpoint type "InterService", with version
            // arguments 1 and 1.
            this.proxy = ism.GetClient<IDelegatedAdminApiV1>("Admin", "InterService", 1, 1);
        }
    
        public bool DummyOperation() {
            return this.proxy.CallAndRetry(c => c.DummyOperation());
        }
    
        public bool CheckGlobalAccess(out bool accessGranted, string[] sids, string serviceType, string operation) {
            var accessGrantedTemp = false;
            // If CallAndRetry runs the call more than once, the temp holds the value from the last
            // attempt.
            var result = this.proxy.CallAndRetry(c => c.CheckGlobalAccess(out accessGrantedTemp, sids, serviceType, operation));
            accessGranted = accessGrantedTemp;
            return result;
        }
    
        public bool CheckScopeAccess(out bool unrestrictedAccessGranted, out System.Guid[] scopes, string[] sids, string serviceType, string operation) {
            bool unrestrictedAccessGrantedTemp = false;
            System.Guid[] scopesTemp = null;
            var result = this.proxy.CallAndRetry(c => c.CheckScopeAccess(out unrestrictedAccessGrantedTemp, out scopesTemp, sids, serviceType, operation));
            unrestrictedAccessGranted = unrestrictedAccessGrantedTemp;
            scopes = scopesTemp;
            return result;
        }
    
        public bool CheckScopeAccessMultiple(out System.Guid[][] scopes, string[] sids, string serviceType, string[] operations) {
            System.Guid[][] scopesTemp = null;
            var result = this.proxy.CallAndRetry(c => c.CheckScopeAccessMultiple(out scopesTemp, sids, serviceType, operations));
            scopes = scopesTemp;
            return result;
        }
    
        public bool LookupScope(out ScopeReference[] scopes, string[] names) {
            ScopeReference[] scopesTemp = null;
            var result = this.proxy.CallAndRetry(c => c.LookupScope(out scopesTemp, names));
            scopes = scopesTemp;
            return result;
        }
    
        public bool RetrieveScopes(out ScopeReference[] scopes) {
            ScopeReference[] scopesTemp = null;
            var result = this.proxy.CallAndRetry(c => c.RetrieveScopes(out scopesTemp));
            scopes = scopesTemp;
            return result;
        }
    }
}
