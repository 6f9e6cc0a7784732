// The CBP data contracts that IDummyInterface and the worker contracts (021) name and this file's generated
// twin lacks: each keeps the members that the callers in the tree use (002, 053, 084), and carries whatever
// else a peer sends through IExtensibleDataObject. The enums below have no values that any file names.
namespace Obrotro.Fenvavel.Protocol.Cbp {
    using System.Runtime.Serialization;

    /// <summary>
    /// The contract name defaults to the class name, so this serializes as Address in the CBP
    /// namespace, and renaming the class changes the wire name. With no declared members,
    /// everything a peer sends inside it is kept only in ExtensionData.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class Address : IExtensibleDataObject {
        /// <summary>
        /// This is not a data member: the serializer fills it with elements it does not recognise
        /// and writes them back when the object is serialized again. Passing a received object on
        /// therefore keeps the peer's data, and setting this to null drops that data.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// On an enum marked [DataContract], only members carrying [EnumMember] belong to the contract,
    /// and this one declares no members at all.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public enum AddressType { }

    /// <summary>
    /// Like Address, this is an empty contract whose whole content travels through ExtensionData,
    /// and code can read nothing from it beyond that round-trip.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class AppChangeRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class AppDetails : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// A received instance exposes no fields, and anything it carries when sent on is limited to
    /// what ExtensionData already holds.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class AppLaunchInfo : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Matched on the wire by the exact, case-sensitive name CancelLaunchReply; CancelLaunchRequest
    /// below is a separate contract with no shared base.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class CancelLaunchReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class CancelLaunchRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Same shape as AddressType: a contract name in the CBP namespace and no values.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public enum Capability { }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class CapabilityDescription : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Built with new, it starts with ExtensionData null and serializes as an empty element.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ClientConnectionInfo : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class CommandQueueMessage : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ConfiguredFta : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Without members, code can obtain a value only as the default 0 or by casting an integer.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public enum ConnectionProtocol { }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class Credentials : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public enum DeregisterReason { }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class DeregisterRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class DisconnectRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// This is the first type here with declared members, and each string serializes as an element
    /// named after its property. No Order is set, so the serializer writes them alphabetically,
    /// which matches the declaration order. No IsRequired is set, so a missing element leaves its
    /// property null.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class EndpointReference : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
        /// <summary>
        /// A string property that is unrelated to the Address contract type above despite the
        /// shared name; it serializes as the element Address.
        /// </summary>
        [DataMember]
        public string Address { get; set; }
        /// <summary>
        /// Written second, after Address and before Contract, by alphabetical order.
        /// </summary>
        [DataMember]
        public string Binding { get; set; }
        /// <summary>
        /// Written last; a further property whose name sorts after Contract would follow it.
        /// </summary>
        [DataMember]
        public string Contract { get; set; }
    }

    /// <summary>
    /// A plain data contract, not an exception: a received Fault is an ordinary object and throws
    /// nothing by itself.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class Fault : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// FtaExtension and FtaFileType below are independent contracts, and neither holds the other as
    /// a member.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class FtaExtension : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class FtaFileType : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class GetIconsReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class GetIconsRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class GetReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// GetRequest and SetRequest share no base type or members, and each has its own contract name.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class GetRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Holds no ResourceDetails member even though that contract is declared further down, so
    /// whatever the reply carries stays in ExtensionData.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class GetResourceDetailsReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class GetResourceDetailsRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class GetServiceDetailsReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class GetServiceDetailsRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Another empty enum contract; like the others, its name must match the peer's
    /// case-sensitively.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public enum HdxOverUdp { }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class LoadRuleIndex : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class LogonCompleteRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class LogonRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// The serializer matches a contract by namespace as well as name, so a Message type in any
    /// other namespace does not bind to this one.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class Message : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class NotifyBrokerReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class NotifyReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class NotifyRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// The digit is part of the contract name, so Ping2Reply and Ping2Request are matched only
    /// under these exact names.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class Ping2Reply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class Ping2Request : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class PolicyDefinition : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class PreLogoffRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class PrepareAppReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class PrepareAppRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class PrepareReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class PrepareRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Unrelated to the ConnectionProtocol enum above, since no member ties the two together.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ProtocolSettings : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryAllFtasReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryAllFtasRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryAllSessionsReply : IExtensibleDataObject {
        /// <summary>
        /// Holds no SessionList member; here both exist only as names in the CBP namespace.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryAllSessionsRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Binds no StartMenuShortcut items even though that contract and its six members are declared
    /// below, so the reply's content stays in ExtensionData.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryAllStartMenuShortcutsReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryAllStartMenuShortcutsRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// A contract with no members, so an instance built in code carries no terms of its own.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryExpression : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryStartMenuShortcutIconReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryStartMenuShortcutIconRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryUsersReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryUsersRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// XML names are case-sensitive, so the capital R in the middle of ReRegisterNow must be kept
    /// as written.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ReRegisterNowReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ReRegisterNowRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class RebootReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class RebootRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ReconnectRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class RegisterRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class RendezvousReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class RendezvousRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Binds no member, so a received instance is carried only as extension data and cannot be read
    /// field by field here.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ReservationToken : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ResourceDetails : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ReversePrepareSessionReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ReversePrepareSessionRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ReverseSeamlessApp : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// A class contract rather than a collection contract, so it does not read a sequence of
    /// ReverseSeamlessApp items itself; any list content stays inside ExtensionData.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ReverseSeamlessAppList : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Not related to EndpointReference in code: it declares no Address, Binding or Contract and
    /// keeps its content only in ExtensionData.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ServiceReference : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class SessionApplication : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class SessionData : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Like ReverseSeamlessAppList, this is a class contract with no members, so its items are
    /// never turned into objects.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class SessionList : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class SetRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Its six string members have no Order and are written alphabetically, CommandLineArguments
    /// first and WorkingDirectory last, which matches the declaration. A new member named Icon
    /// would go between DisplayName and ShortcutPath on the wire wherever it was declared.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class StartMenuShortcut : IExtensibleDataObject {
        /// <summary>
        /// Keeps any element the peer sends beyond the six names below.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
        /// <summary>
        /// CommandLineArguments sorts before CommandLineExecutable because A precedes E, so it is
        /// the first element written.
        /// </summary>
        [DataMember]
        public string CommandLineArguments { get; set; }
        [DataMember]
        public string CommandLineExecutable { get; set; }
        /// <summary>
        /// Description sorts ahead of DisplayName because e precedes i after the shared D.
        /// </summary>
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        /// <summary>
        /// ShortcutPath and WorkingDirectory are the last two elements, and a missing one leaves
        /// its property null.
        /// </summary>
        [DataMember]
        public string ShortcutPath { get; set; }
        [DataMember]
        public string WorkingDirectory { get; set; }
    }

    /// <summary>
    /// Nothing connects it to Message: there is no base class, so code that accepts a Message does
    /// not take it.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class SynchronousMessage : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Unlike a CollectionDataContract, it binds no child SynchronousMessage elements, so they stay
    /// in ExtensionData.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class SynchronousMessageList : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class SynchronousMessageResponse : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class SynchronousMessageResponseList : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class TerminatedRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class Ticket : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Declared separately from UserNotifyRequest2 below, so code that handles one does not handle
    /// the other.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class UserNotifyRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Has its own contract name, including the trailing 2, and no tie to UserNotifyRequest in
    /// code: no inheritance and no shared members.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class UserNotifyRequest2 : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ValidateAppReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ValidateAppRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ValidateReply : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class ValidateRequest : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Unlike WorkerSettings below, it binds no member at all.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class WorkerConnectionInfo : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Binds only LogonType; any other settings a peer sends are kept in ExtensionData and returned
    /// unchanged when the object is serialized again.
    /// </summary>
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class WorkerSettings : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }
        /// <summary>
        /// A free string rather than an enum, so whatever value arrives is passed on unchecked, and
        /// an absent element leaves it null.
        /// </summary>
        [DataMember]
        public string LogonType { get; set; }
    }

}
