namespace Obrotro.InterService.BrokerApi
{
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.Serialization;

    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name="BrokerObjects", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
    [KnownType(typeof(string[])), KnownType(typeof(System.Guid[]))] // Mono's WCF reads a reply's object values with these only, not the contract's ServiceKnownTypes: the two that the polls' lists carry
    public class BrokerObjects : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private System.Collections.Generic.Dictionary<string, object>[] ObjectsField;
        
        private int TotalAvailableResultCountField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, object>[] Objects {
            get {
                return this.ObjectsField;
            }
            set {
                this.ObjectsField = value;
            }
        }
        
        [DataMemberAttribute()]
        public int TotalAvailableResultCount {
            get {
                return this.TotalAvailableResultCountField;
            }
            set {
                this.TotalAvailableResultCountField = value;
            }
        }
    }
}
