namespace Obrotro.InterService.BrokerApi
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.ServiceModel;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using System.ServiceModel.Channels;

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    public class BrokerAdminQueryClient : Obrotro.InterService.BrokerApi.IBrokerAdminQuery
    {
        readonly WcfClientBase<Obrotro.InterService.BrokerApi.IBrokerAdminQuery> proxy;

        public IEnumerable<MessageHeader> ExtraHeadersToSend
        {
            set { proxy.ExtraHeadersToSend = value; }
        }

        public BrokerAdminQueryClient(IInterServiceManager ism)
        {
            this.proxy = ism.GetClient<IBrokerAdminQuery>("Broker", "InterService", 1, 1);
        }

        public BrokerObjects GetObjects(string operationName, Dictionary<string, object> arguments, string[] propertyList, int skip, int maximumResultCount, bool returnTotalAvailableResultCount)
        {
            return proxy.CallAndRetry(c => c.GetObjects(operationName, arguments, propertyList, skip, maximumResultCount, returnTotalAvailableResultCount));
        }

        public BrokerObjects GetVisibleObjects(string operationName, Dictionary<string, object> arguments, string[] propertyList, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, string[] userSid)
        {
            return proxy.CallAndRetry(c => c.GetVisibleObjects(operationName, arguments, propertyList, skip, maximumResultCount, returnTotalAvailableResultCount, userSid));
        }

        public VisibleObjects GetVisibleObjectIds(string[] userSid)
        {
            return proxy.CallAndRetry(c => c.GetVisibleObjectIds(userSid));
        }

        public String GetHdxPolicy(System.Globalization.CultureInfo cultureInfo)
        {
            return proxy.CallAndRetry(c => c.GetHdxPolicy(cultureInfo));
        }

        public SynchronousMachineCommandResponse SynchronousMachineCommand(string machineSid, string category, string commandName, byte[] commandData)
        {
            return proxy.CallAndRetry(c => c.SynchronousMachineCommand(machineSid, category, commandName, commandData));
        }

        public BrokerObjects GetCatalogScopes(int catalogUid)
        {
            return proxy.CallAndRetry(c => c.GetCatalogScopes(catalogUid));
        }

        public void ReserveMachine(String machineSid)
        {
            proxy.CallAndRetry(c => c.ReserveMachine(machineSid));
        }

        public void UnreserveMachine(String machineSid)
        {
            proxy.CallAndRetry(c => c.UnreserveMachine(machineSid));
        }

        public long EnqueuePowerAction(string machineSid, PowerAction action)
        {
            return proxy.CallAndRetry(c => c.EnqueuePowerAction(machineSid, action));
        }

        public void UpdateCatalogAnalysisState(int catalogUid, BriveTorAnalysisState analysisState, String analysisIdentifier)
        {
            proxy.CallAndRetry(c => c.UpdateCatalogAnalysisState(catalogUid, analysisState, analysisIdentifier));
        }

        public void UpdateDesktopGroupAnalysisState(int desktopGroupUid, BriveTorAnalysisState analysisState, String analysisIdentifier, DesktopGroupCompatibility compatibility)
        {
            proxy.CallAndRetry(c => c.UpdateDesktopGroupAnalysisState(desktopGroupUid, analysisState, analysisIdentifier, compatibility));
        }

        public void MoveResourcesToNewZone(Guid oldZone, Guid newZone)
        {
            proxy.CallAndRetry(c => c.MoveResourcesToNewZone(oldZone, newZone));
        }

        public bool IsZoneEmpty(Guid zone)
        {
            return proxy.CallAndRetry<bool>(c => c.IsZoneEmpty(zone));
        }

        public void SetMachineImageInformation(MachineImageInformation machineImageInformation)
        {
            proxy.CallAndRetry(c => c.SetMachineImageInformation(machineImageInformation));
        }
    }
}
