namespace Obrotro.InterService.DelegatedAdminApi.V1
{
    using Obrotro.Fma.Sdk.InterServiceManager;
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Runtime.Serialization;
    
    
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

        public IEnumerable<MessageHeader> ExtraHeadersToSend
        {
            set { proxy.ExtraHeadersToSend = value; }
        }
        
        public DelegatedAdminApiClient(IInterServiceManager ism)
        {
            proxy = ism.GetClient<IDelegatedAdminApi>("Admin", "InterService", 1, 1);
        }

        public bool DummyOperation()
        {
            return proxy.CallAndRetry(c => c.DummyOperation());
        }
    }
}
