namespace Obrotro.InterService.DelegatedAdminApi.V2
{
    using Obrotro.Fma.Sdk.InterServiceManager;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name="ScopeReference", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Fma.Sdk.ServiceCore")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class ScopeReference : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private System.Guid ScopeIdField;
        
        private string ScopeNameField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [DataMemberAttribute()]
        public System.Guid ScopeId {
            get {
                return this.ScopeIdField;
            }
            set {
                this.ScopeIdField = value;
            }
        }
        
        [DataMemberAttribute()]
        public string ScopeName {
            get {
                return this.ScopeNameField;
            }
            set {
                this.ScopeNameField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class DelegatedAdminApiClient : IDelegatedAdminApi
    {
        private readonly WcfClientBase<IDelegatedAdminApi> proxy;

        public IEnumerable<System.ServiceModel.Channels.MessageHeader> ExtraHeadersToSend
        {
            set { proxy.ExtraHeadersToSend = value; }
        }
        
        public DelegatedAdminApiClient(IInterServiceManager ism)
        {
            proxy = ism.GetClient<IDelegatedAdminApi>("Admin", "InterService", 2, 2);
        }

        public bool DummyOperation()
        {
            return proxy.CallAndRetry(c => c.DummyOperation());
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class DelegatedAdminApiV2Client : IDelegatedAdminApiV2
    {
        private readonly WcfClientBase<IDelegatedAdminApiV2> proxy;

        public IEnumerable<System.ServiceModel.Channels.MessageHeader> ExtraHeadersToSend
        {
            set { proxy.ExtraHeadersToSend = value; }
        }
    
        public DelegatedAdminApiV2Client(IInterServiceManager ism)
        {
            proxy = ism.GetClient<IDelegatedAdminApiV2> ("Admin", "InterService", 2, 2);
        }
    
        public bool DummyOperation()
        {
            return proxy.CallAndRetry(c => c.DummyOperation());
        }
      
        public bool CheckGlobalAccess(out bool accessGranted, string[] sids, string serviceType, string operation)
        {
            bool accessGrantedTemp = false;
            bool retVal = proxy.CallAndRetry(c => c.CheckGlobalAccess(out accessGrantedTemp, sids, serviceType, operation));
            accessGranted = accessGrantedTemp;
            return retVal;
        }

        public bool CheckScopeAccess(out bool unrestrictedAccessGranted, out System.Guid[] scopes, string[] sids, string serviceType, string operation)
        {
            bool unrestrictedAccessGrantedTemp = false;
            System.Guid[] scopesTemp = null;
            bool retVal = proxy.CallAndRetry(c => c.CheckScopeAccess(out unrestrictedAccessGrantedTemp, out scopesTemp, sids, serviceType, operation));
            unrestrictedAccessGranted = unrestrictedAccessGrantedTemp;
            scopes = scopesTemp;
            return retVal;
        }

        public bool CheckScopeAccessMultiple(out System.Guid[][] scopes, string[] sids, string serviceType, string[] operations)
        {
            System.Guid[][] scopesTemp = null;
            bool retVal = proxy.CallAndRetry(c => c.CheckScopeAccessMultiple(out scopesTemp, sids, serviceType, operations));
            scopes = scopesTemp;
            return retVal;
        }

        public bool LookupScope(out ScopeReference[] scopes, string[] names)
        {
            ScopeReference[] scopesTemp = null;
            bool retVal = proxy.CallAndRetry(c => c.LookupScope(out scopesTemp, names));
            scopes = scopesTemp;
            return retVal;
        }

        public bool RetrieveScopes(out ScopeReference[] scopes)
        {
            ScopeReference[] scopesTemp = null;
            bool retVal = proxy.CallAndRetry(c => c.RetrieveScopes(out scopesTemp));
            scopes = scopesTemp;
            return retVal;
        }

        public bool CheckGlobalAccessUsingBearerToken(out bool accessGranted, string bearerToken, string serviceType, string operation)
        {
            bool accessGrantedTemp = false;
            bool retVal = proxy.CallAndRetry(c => c.CheckGlobalAccessUsingBearerToken(out accessGrantedTemp, bearerToken, serviceType, operation));
            accessGranted = accessGrantedTemp;
            return retVal;
        }

        public bool CheckScopeAccessUsingBearerToken(out bool unrestrictedAccessGranted, out System.Guid[] scopes, string bearerToken, string serviceType, string operation)
        {
            bool unrestrictedAccessGrantedTemp = false;
            System.Guid[] scopesTemp = null;
            bool retVal = proxy.CallAndRetry(c => c.CheckScopeAccessUsingBearerToken(out unrestrictedAccessGrantedTemp, out scopesTemp, bearerToken, serviceType, operation));
            unrestrictedAccessGranted = unrestrictedAccessGrantedTemp;
            scopes = scopesTemp;
            return retVal;
        }

        public bool CheckScopeAccessMultipleUsingBearerToken(out System.Guid[][] scopes, string bearerToken, string serviceType, string[] operations)
        {
            System.Guid[][] scopesTemp = null;
            bool retVal = proxy.CallAndRetry(c => c.CheckScopeAccessMultipleUsingBearerToken(out scopesTemp, bearerToken, serviceType, operations));
            scopes = scopesTemp;
            return retVal;
        }
    }
}
