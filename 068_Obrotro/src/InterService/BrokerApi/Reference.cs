#pragma warning disable 1591

namespace Obrotro.InterService.BrokerApi {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="BriveTorCompatibility", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
    public enum BriveTorCompatibility : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unsupported = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Compatible = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProblemsDetected = 4,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="BriveTorAnalysisState", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
    public enum BriveTorAnalysisState : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unsupported = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Capturing = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Canceled = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Analyzing = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ready = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Failed = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Importing = 6,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ErrorType", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
    public enum ErrorType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidArguments = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ServiceNotRegistered = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PermissionDenied = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QueryFailed = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InternalError = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OperationFailed = 5,
    }
    
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, string>))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(int[]))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(bool[]))]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Obrotro.InterService.BrokerApi.IBrokerAdminQuery")]
    public interface IBrokerAdminQuery {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/GetObjects", ReplyAction="http://tempuri.org/IBrokerAdminQuery/GetObjectsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/GetObjectsFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        Obrotro.InterService.BrokerApi.BrokerObjects GetObjects(string operationName, System.Collections.Generic.Dictionary<string, object> arguments, string[] propertyList, int skip, int maximumResultCount, bool returnTotalAvailableResultCount);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/GetVisibleObjects", ReplyAction="http://tempuri.org/IBrokerAdminQuery/GetVisibleObjectsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/GetVisibleObjectsFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        Obrotro.InterService.BrokerApi.BrokerObjects GetVisibleObjects(string operationName, System.Collections.Generic.Dictionary<string, object> arguments, string[] propertyList, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, string[] userSid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/GetVisibleObjectIds", ReplyAction="http://tempuri.org/IBrokerAdminQuery/GetVisibleObjectIdsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/GetVisibleObjectIdsFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        Obrotro.InterService.BrokerApi.VisibleObjects GetVisibleObjectIds(string[] userSid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/GetHdxPolicy", ReplyAction="http://tempuri.org/IBrokerAdminQuery/GetHdxPolicyResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/GetHdxPolicyFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Globalization.GregorianCalendar))]
        string GetHdxPolicy(System.Globalization.CultureInfo cultureInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/SynchronousMachineCommand", ReplyAction="http://tempuri.org/IBrokerAdminQuery/SynchronousMachineCommandResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/SynchronousMachineCommandFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        Obrotro.InterService.BrokerApi.SynchronousMachineCommandResponse SynchronousMachineCommand(string machineSid, string category, string commandName, byte[] commandData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/GetCatalogScopes", ReplyAction="http://tempuri.org/IBrokerAdminQuery/GetCatalogScopesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/GetCatalogScopesFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        Obrotro.InterService.BrokerApi.BrokerObjects GetCatalogScopes(int catalogUid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/ReserveMachine", ReplyAction="http://tempuri.org/IBrokerAdminQuery/ReserveMachineResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/ReserveMachineFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        void ReserveMachine(string machineSid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/UnreserveMachine", ReplyAction="http://tempuri.org/IBrokerAdminQuery/UnreserveMachineResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/UnreserveMachineFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        void UnreserveMachine(string machineSid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/EnqueuePowerAction", ReplyAction="http://tempuri.org/IBrokerAdminQuery/EnqueuePowerActionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/EnqueuePowerActionFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        long EnqueuePowerAction(string machineSid, Obrotro.InterService.BrokerApi.PowerAction action);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/UpdateCatalogAnalysisState", ReplyAction="http://tempuri.org/IBrokerAdminQuery/UpdateCatalogAnalysisStateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/UpdateCatalogAnalysisStateFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        void UpdateCatalogAnalysisState(int catalogUid, Obrotro.InterService.BrokerApi.BriveTorAnalysisState analysisState, string analysisIdentifier);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/UpdateDesktopGroupAnalysisState", ReplyAction="http://tempuri.org/IBrokerAdminQuery/UpdateDesktopGroupAnalysisStateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/UpdateDesktopGroupAnalysisStateFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        void UpdateDesktopGroupAnalysisState(int desktopGroupUid, Obrotro.InterService.BrokerApi.BriveTorAnalysisState analysisState, string analysisIdentifier, Obrotro.InterService.BrokerApi.DesktopGroupCompatibility compatibility);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/MoveResourcesToNewZone", ReplyAction="http://tempuri.org/IBrokerAdminQuery/MoveResourcesToNewZoneResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/MoveResourcesToNewZoneFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        void MoveResourcesToNewZone(System.Guid oldZone, System.Guid newZone);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/IsZoneEmpty", ReplyAction="http://tempuri.org/IBrokerAdminQuery/IsZoneEmptyResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/IsZoneEmptyFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        bool IsZoneEmpty(System.Guid zone);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBrokerAdminQuery/SetMachineImageInformation", ReplyAction="http://tempuri.org/IBrokerAdminQuery/SetMachineImageInformationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.InterService.BrokerApi.Fault), Action="http://tempuri.org/IBrokerAdminQuery/SetMachineImageInformationFaultFault", Name="Fault", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
        void SetMachineImageInformation(Obrotro.InterService.BrokerApi.MachineImageInformation machineImageInformation);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PowerAction", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
    public enum PowerAction : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TurnOn = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TurnOff = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Shutdown = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Reset = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Restart = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Suspend = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Resume = 6,
    }
}

#pragma warning restore 1591
