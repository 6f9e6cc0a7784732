namespace Obrotro.InterService.BrokerApi
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Runtime.Serialization;

    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name="VisibleObjects", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
    public class VisibleObjects : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private System.Guid[] CatalogsField;
        
        private System.Guid[] DesktopGroupsField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [DataMemberAttribute()]
        public System.Guid[] Catalogs {
            get {
                return this.CatalogsField;
            }
            set {
                this.CatalogsField = value;
            }
        }
        
        [DataMemberAttribute()]
        public System.Guid[] DesktopGroups {
            get {
                return this.DesktopGroupsField;
            }
            set {
                this.DesktopGroupsField = value;
            }
        }
    }
}
