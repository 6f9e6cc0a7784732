/*
 * Defines the shared vocabulary of the CBP message contract: string rejection codes, a WCF service
 * contract whose operations pull each message and enum type into the contract, and the enums those
 * messages carry as status, reason and option values. Nothing here has behaviour; every member is
 * a constant, an enum value or an operation signature. Serializers and comparing code use these
 * values. The enums marked as data contracts travel on the wire by member name rather than number,
 * and all of them except ServiceDetailsResult share the service contract's CBP XML namespace.
 * Renaming a member or changing a code string therefore changes what peers see.
 */
namespace Obrotro.Fenvavel.Protocol.Cbp {
    using System.Runtime.Serialization;
    
    
    /// <summary>
    /// Each value is spelled exactly like its constant name, so nameof(RegistrationRejectionCode.X)
    /// and the value agree. Because these are const, the compiler copies their values into every
    /// assembly that uses them, so changing one here does not reach callers until they are rebuilt.
    /// </summary>
    public static class RegistrationRejectionCode {
        
        /// <summary>
        /// Comparing with == is ordinal and case-sensitive, so a differently cased string such as
        /// an all-lowercase spelling does not match this code.
        /// </summary>
        public const string IncompatibleVersion = "IncompatibleVersion";
        
        /// <summary>
        /// Shares the "Incompatible" prefix with IncompatibleVersion, so code that branches on
        /// these codes must compare whole strings, not prefixes.
        /// </summary>
        public const string IncompatibleFunctionalLevel = "IncompatibleFunctionalLevel";
        
        /// <summary>
        /// This value and VdaProxyCommunicationFailure both end in "ProxyCommunicationFailure", so
        /// a suffix test cannot tell them apart.
        /// </summary>
        public const string BrokerProxyCommunicationFailure = "BrokerProxyCommunicationFailure";
        
        public const string VdaProxyCommunicationFailure = "VdaProxyCommunicationFailure";
    }
    
    /// <summary>
    /// Every operation takes exactly one argument and returns void, so the interface describes
    /// shapes rather than behaviour. Declaring a type as an operation parameter makes WCF include
    /// that type's data contract in the service description. That is how each listed message type
    /// and enum enters the contract, and a type that appears in no operation here is not brought in
    /// this way. Parameter names reuse their type names. C# allows this, and inside the signature
    /// the name refers to the parameter.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public interface IDummyInterface {
        
        /// <summary>
        /// No Action or Name is set, so WCF derives each operation's action from the contract
        /// namespace, the interface name and the method name. Renaming a method therefore changes
        /// its action string. IsOneWay is also unset, so each void operation is still
        /// request-reply.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void useFaultHelper(Fault Fault);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useSetRequestHelper(SetRequest SetRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useProtocolSettingsHelper(ProtocolSettings ProtocolSettings);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useWorkerSettingsHelper(WorkerSettings WorkerSettings);
        
        [System.ServiceModel.OperationContractAttribute()]
        void usePolicyDefinitionHelper(PolicyDefinition PolicyDefinition);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryExpressionHelper(QueryExpression QueryExpression);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useGetRequestHelper(GetRequest GetRequest);
        
        /// <summary>
        /// Request and reply types such as GetRequest and GetReply get separate operations. Nothing
        /// in this contract pairs a request with its reply.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void useGetReplyHelper(GetReply GetReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useNotifyRequestHelper(NotifyRequest NotifyRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useNotifyReplyHelper(NotifyReply NotifyReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useReservationTokenHelper(ReservationToken ReservationToken);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useResourceDetailsHelper(ResourceDetails ResourceDetails);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useReverseSeamlessAppHelper(ReverseSeamlessApp ReverseSeamlessApp);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useReverseSeamlessAppListHelper(ReverseSeamlessAppList ReverseSeamlessAppList);
        
        [System.ServiceModel.OperationContractAttribute()]
        void usePrepareRequestHelper(PrepareRequest PrepareRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useAddressHelper(Address Address);
        
        [System.ServiceModel.OperationContractAttribute()]
        void usePrepareReplyHelper(PrepareReply PrepareReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void usePrepareAppRequestHelper(PrepareAppRequest PrepareAppRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void usePrepareAppReplyHelper(PrepareAppReply PrepareAppReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useCancelLaunchRequestHelper(CancelLaunchRequest CancelLaunchRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useCancelLaunchReplyHelper(CancelLaunchReply CancelLaunchReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useRendezvousRequestHelper(RendezvousRequest RendezvousRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useRendezvousReplyHelper(RendezvousReply RendezvousReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useSessionApplicationHelper(SessionApplication SessionApplication);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useNotifyBrokerReplyHelper(NotifyBrokerReply NotifyBrokerReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useLogonRequestHelper(LogonRequest LogonRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useLogonCompleteRequestHelper(LogonCompleteRequest LogonCompleteRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useDisconnectRequestHelper(DisconnectRequest DisconnectRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useReconnectRequestHelper(ReconnectRequest ReconnectRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void usePreLogoffRequestHelper(PreLogoffRequest PreLogoffRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useTerminatedRequestHelper(TerminatedRequest TerminatedRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useAppChangeRequestHelper(AppChangeRequest AppChangeRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useUserNotifyRequestHelper(UserNotifyRequest UserNotifyRequest);
        
        /// <summary>
        /// This operation is separate from useUserNotifyRequestHelper, so UserNotifyRequest and
        /// UserNotifyRequest2 are both in the contract side by side.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void useUserNotifyRequest2Helper(UserNotifyRequest2 UserNotifyRequest2);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryAllSessionsRequestHelper(QueryAllSessionsRequest QueryAllSessionsRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryAllSessionsReplyHelper(QueryAllSessionsReply QueryAllSessionsReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useSessionDataHelper(SessionData SessionData);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryUsersRequestHelper(QueryUsersRequest QueryUsersRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryUsersReplyHelper(QueryUsersReply QueryUsersReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryAllFtasRequestHelper(QueryAllFtasRequest QueryAllFtasRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryAllFtasReplyHelper(QueryAllFtasReply QueryAllFtasReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useFtaExtensionHelper(FtaExtension FtaExtension);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useFtaFileTypeHelper(FtaFileType FtaFileType);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryAllStartMenuShortcutsRequestHelper(QueryAllStartMenuShortcutsRequest QueryAllStartMenuShortcutsRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryAllStartMenuShortcutsReplyHelper(QueryAllStartMenuShortcutsReply QueryAllStartMenuShortcutsReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useStartMenuShortcutHelper(StartMenuShortcut StartMenuShortcut);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryStartMenuShortcutIconRequestHelper(QueryStartMenuShortcutIconRequest QueryStartMenuShortcutIconRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useQueryStartMenuShortcutIconReplyHelper(QueryStartMenuShortcutIconReply QueryStartMenuShortcutIconReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useEndpointReferenceHelper(EndpointReference EndpointReference);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useServiceReferenceHelper(ServiceReference ServiceReference);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useCapabilityDescriptionHelper(CapabilityDescription CapabilityDescription);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useRegisterRequestHelper(RegisterRequest RegisterRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useDeregisterRequestHelper(DeregisterRequest DeregisterRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useLoadRuleIndexHelper(LoadRuleIndex LoadRuleIndex);
        
        /// <summary>
        /// Ping2Request and Ping2Reply, like other request and reply types, each enter the contract
        /// through their own operation.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void usePing2RequestHelper(Ping2Request Ping2Request);
        
        [System.ServiceModel.OperationContractAttribute()]
        void usePing2ReplyHelper(Ping2Reply Ping2Reply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useCommandQueueMessageHelper(CommandQueueMessage CommandQueueMessage);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useSessionListHelper(SessionList SessionList);
        
        /// <summary>
        /// Message here names a type found through this namespace or its using directive. It is not
        /// the WCF channel message class, because System.ServiceModel.Channels is never imported.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void useMessageHelper(Message Message);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useRebootRequestHelper(RebootRequest RebootRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useRebootReplyHelper(RebootReply RebootReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useReRegisterNowRequestHelper(ReRegisterNowRequest ReRegisterNowRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useReRegisterNowReplyHelper(ReRegisterNowReply ReRegisterNowReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useSynchronousMessageHelper(SynchronousMessage SynchronousMessage);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useSynchronousMessageListHelper(SynchronousMessageList SynchronousMessageList);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useSynchronousMessageResponseHelper(SynchronousMessageResponse SynchronousMessageResponse);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useSynchronousMessageResponseListHelper(SynchronousMessageResponseList SynchronousMessageResponseList);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useCredentialsHelper(Credentials Credentials);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useValidateReplyHelper(ValidateReply ValidateReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useValidateRequestHelper(ValidateRequest ValidateRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useClientConnectionInfoHelper(ClientConnectionInfo ClientConnectionInfo);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useWorkerConnectionInfoHelper(WorkerConnectionInfo WorkerConnectionInfo);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useTicketHelper(Ticket Ticket);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useValidateAppRequestHelper(ValidateAppRequest ValidateAppRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useConfiguredFtaHelper(ConfiguredFta ConfiguredFta);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useAppLaunchInfoHelper(AppLaunchInfo AppLaunchInfo);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useValidateAppReplyHelper(ValidateAppReply ValidateAppReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useGetResourceDetailsRequestHelper(GetResourceDetailsRequest GetResourceDetailsRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useGetResourceDetailsReplyHelper(GetResourceDetailsReply GetResourceDetailsReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useAppDetailsHelper(AppDetails AppDetails);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useGetIconsRequestHelper(GetIconsRequest GetIconsRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useGetIconsReplyHelper(GetIconsReply GetIconsReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useGetServiceDetailsRequestHelper(GetServiceDetailsRequest GetServiceDetailsRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useGetServiceDetailsReplyHelper(GetServiceDetailsReply GetServiceDetailsReply);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useReversePrepareSessionRequestHelper(ReversePrepareSessionRequest ReversePrepareSessionRequest);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useReversePrepareSessionReplyHelper(ReversePrepareSessionReply ReversePrepareSessionReply);
        
        /// <summary>
        /// From here to the end the operations take enum types, several of which are declared
        /// below. Listing them brings each enum's data contract into the description on its own.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void useSetResultHelper(SetResult SetResult);
        
        [System.ServiceModel.OperationContractAttribute()]
        void usePolicyScopeHelper(PolicyScope PolicyScope);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useAddressTypeHelper(AddressType AddressType);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useHdxOverUdpHelper(HdxOverUdp HdxOverUdp);
        
        [System.ServiceModel.OperationContractAttribute()]
        void usePrepareResultHelper(PrepareResult PrepareResult);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useRendezvousSupportHelper(RendezvousSupport RendezvousSupport);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useRendezvousResultHelper(RendezvousResult RendezvousResult);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useRegisterReasonHelper(RegisterReason RegisterReason);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useDeregisterReasonHelper(DeregisterReason DeregisterReason);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useCapabilityHelper(Capability Capability);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useMessageStyleHelper(MessageStyle MessageStyle);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useSuccessStatusHelper(SuccessStatus SuccessStatus);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useConnectionProtocolHelper(ConnectionProtocol ConnectionProtocol);
        
        [System.ServiceModel.OperationContractAttribute()]
        void useValidateResultHelper(ValidateResult ValidateResult);

        /// <summary>
        /// ServiceDetailsResult has no DataContractAttribute, unlike the other enums declared
        /// below. Through this operation it is therefore described under the serializer's default
        /// namespace, built from the CLR namespace, rather than the CBP one.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute()]
        void useServiceDetailsResultHelper(ServiceDetailsResult ServiceDetailsResult);
    }
    
    /// <summary>
    /// Values are 16, 32, 48 and 64 rather than a run from zero, so default(MessageStyle) and an
    /// unassigned field hold 0, which names no member. The data contract serializer fails on such a
    /// value because no EnumMember carries it. There is no Flags attribute, and 48 equals 16 + 32,
    /// so Critical | Question produces Exclamation rather than a combined style.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public enum MessageStyle {

        [System.Runtime.Serialization.EnumMember()]
        Critical = 16,
        
        [System.Runtime.Serialization.EnumMember()]
        Question = 32,
        
        [System.Runtime.Serialization.EnumMember()]
        Exclamation = 48,
        
        /// <summary>
        /// Casting any int outside 16, 32, 48 and 64 gives an unnamed value, for which
        /// Enum.IsDefined returns false. Only member names, not these numbers, appear on the wire.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        Information = 64,
    }
    
    /// <summary>
    /// Computer is 0, so a default or unassigned scope means Computer, not Both. Both is a separate
    /// value, 2, not Computer | User, since 0 | 1 gives 1, which is User. Code testing for user
    /// scope has to accept both User and Both explicitly.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public enum PolicyScope {
        
        [System.Runtime.Serialization.EnumMember()]
        Computer = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        User = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        Both = 2,
    }
    
    /// <summary>
    /// Twelve results numbered 0 to 11 with no gaps. Success is 0, so an unassigned result reads as
    /// Success. A test written as result != Success treats values 1 to 11 alike. Code that must
    /// tell the Retry-prefixed members (5 to 8) apart from Failed (1) has to test them
    /// individually.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public enum PrepareResult {

        [System.Runtime.Serialization.EnumMember()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        Failed = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        Overloaded = 2,
        
        [System.Runtime.Serialization.EnumMember()]
        ReservationMismatch = 3,
        
        [System.Runtime.Serialization.EnumMember()]
        ProtocolMismatch = 4,
        
        [System.Runtime.Serialization.EnumMember()]
        RetryReconnectRequired = 5,

        [System.Runtime.Serialization.EnumMember()]
        RetryReconnectNotAllowed = 6,

        /// <summary>
        /// Differs from the next member only in "Registered" versus "UnRegistered". Since names are
        /// what travel, the capital R in UnRegistered must match exactly on both sides.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        RetryLaunchRequestNotAllowedInRegisteredMode = 7,

        [System.Runtime.Serialization.EnumMember()]
        RetryLaunchRequestNotAllowedInUnRegisteredMode = 8,

        [System.Runtime.Serialization.EnumMember()]
        ConnectionModeNotSupported = 9,

        [System.Runtime.Serialization.EnumMember()]
        CredentialsTypeNotSupported = 10,

        /// <summary>
        /// This is the highest value at 11. Appending new members after it leaves the existing
        /// numbers unchanged for any code that stores or casts them.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        MismatchTenantOrAnonymousIDs = 11,
    }
    
    /// <summary>
    /// Startup is 0, so a reason left unset reads as Startup. Values run 0 to 4 with no gaps.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public enum RegisterReason {
        
        [System.Runtime.Serialization.EnumMember()]
        Startup = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        Redirected = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        Failover = 2,
        
        [System.Runtime.Serialization.EnumMember()]
        DataChanged = 3,
        
        [System.Runtime.Serialization.EnumMember()]
        BrokerRequested = 4,
    }
    
    /// <summary>
    /// Only two outcomes. Success is 0, so an unassigned result reads as Success, not Failed.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public enum RendezvousResult {
        
        [System.Runtime.Serialization.EnumMember()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        Failed = 1,
    }
    
    /// <summary>
    /// Unknown is 0, so an unset field is neither Disabled nor Enabled. Code that chooses between
    /// those two has to handle Unknown as a third case.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public enum RendezvousSupport {
        
        [System.Runtime.Serialization.EnumMember()]
        Unknown = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        Disabled = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        Enabled = 2,
    }

    /// <summary>
    /// Carries no DataContractAttribute, so its contract name and namespace come from serializer
    /// defaults rather than the CBP namespace the other enums use. Each member's Description string
    /// equals its own name. Reading it through TypeDescriptor or reflection therefore returns the
    /// same text as ToString() on that member.
    /// </summary>
    public enum ServiceDetailsResult {

        [System.Runtime.Serialization.EnumMember()]
        [System.ComponentModel.Description("Successful")]
        Successful = 0,

        [System.Runtime.Serialization.EnumMember()]
        [System.ComponentModel.Description("ExternalRequestFailed")]
        ExternalRequestFailed = 1,

        [System.Runtime.Serialization.EnumMember()]
        [System.ComponentModel.Description("InternalError")]
        InternalError = 2,

        /// <summary>
        /// Unknown is 3, not 0. The default value is Successful, so an unassigned result reads as
        /// success rather than unknown.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        [System.ComponentModel.Description("Unknown")]
        Unknown = 3,
    }

    /// <summary>
    /// Success is 0, so an unassigned result reads as Success. Values 1 to 3 are three distinct
    /// non-success outcomes, and a single != Success test merges them.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public enum SetResult {
        
        [System.Runtime.Serialization.EnumMember()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        InvalidFormat = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        DeniedByLocalPolicy = 2,
        
        [System.Runtime.Serialization.EnumMember()]
        Rejected = 3,
    }
    
    /// <summary>
    /// Ok is 0, so an unassigned status reads as Ok. InvalidCommand (2) is separate from Fail (1),
    /// so a test for Fail alone does not match it.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public enum SuccessStatus {
        
        [System.Runtime.Serialization.EnumMember()]
        Ok = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        Fail = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        InvalidCommand = 2,
    }
    
    /// <summary>
    /// Allow is 0, so default(ValidateResult) and any field of this type left unassigned read as
    /// Allow. Only an explicit Deny or Unlicensed value changes that. Unlicensed (2) is its own
    /// member, so a test for Deny alone does not match it.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.obrotro.com/CBP")]
    public enum ValidateResult {
        
        [System.Runtime.Serialization.EnumMember()]
        Allow = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        Deny = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        Unlicensed = 2,
    }
}
