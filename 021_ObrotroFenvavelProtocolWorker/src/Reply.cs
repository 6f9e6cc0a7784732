/*
 * Defines the shared WCF data contract that the session-management calls return. It carries a list
 * of failed entries and a recording flag, plus optional later-ordered members holding failed
 * session GUIDs, with or without reasons. Because it implements IExtensibleDataObject, unknown
 * incoming members survive a deserialize-then-serialize round trip.
 */
#pragma warning disable 1591

namespace Obrotro.Fenvavel.Protocol.Worker {
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public class Reply : System.Runtime.Serialization.IExtensibleDataObject {
        /// <summary>
        /// DataContractSerializer fills this with members it does not recognise, so a reply from a
        /// newer peer keeps them when it is serialized again.
        /// </summary>
        System.Runtime.Serialization.ExtensionDataObject extData;
        
        System.Collections.Generic.IList<string> failedField;
        
        bool recordingStatusField;
        
        System.Collections.Generic.IList<System.Guid> failedSessionKeysField;
        
        System.Collections.Generic.IDictionary<System.Guid, string> failedSessionKeysWithReasonField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extData;
            }
            set {
                this.extData = value;
            }
        }
        
        /// <summary>
        /// Failed and RecordingStatus have no Order, so the serializer writes them first, in
        /// alphabetical order, before the Order=2 and Order=3 members.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.IList<string> Failed {
            get {
                return this.failedField;
            }
            set {
                this.failedField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool RecordingStatus {
            get {
                return this.recordingStatusField;
            }
            set {
                this.recordingStatusField = value;
            }
        }
        
        /// <summary>
        /// EmitDefaultValue=false leaves this member out when it is null, and IsRequired=false lets
        /// a message that lacks it still deserialize; readers should therefore expect null rather
        /// than an empty list.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, EmitDefaultValue=false, Order=2)]
        public System.Collections.Generic.IList<System.Guid> FailedSessionKeys {
            get {
                return this.failedSessionKeysField;
            }
            set {
                this.failedSessionKeysField = value;
            }
        }
        
        /// <summary>
        /// Follows the same optional, omit-when-null rule as FailedSessionKeys, but maps each
        /// failed session GUID to a reason string.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, EmitDefaultValue=false, Order=3)]
        public System.Collections.Generic.IDictionary<System.Guid, string> FailedSessionKeysWithReason {
            get {
                return this.failedSessionKeysWithReasonField;
            }
            set {
                this.failedSessionKeysWithReasonField = value;
            }
        }
    }
}

#pragma warning restore 1591
