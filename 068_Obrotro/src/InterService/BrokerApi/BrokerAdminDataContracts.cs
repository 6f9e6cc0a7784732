namespace Obrotro.InterService.BrokerApi
{
    using System.Runtime.Serialization;

    /// <summary>The fault that the Broker's admin query operations declare.</summary>
    [DataContract(Name = "Fault", Namespace = "http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
    public class Fault : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>A delivery group's compatibility, as UpdateDesktopGroupAnalysisState reports it.</summary>
    [DataContract(Name = "DesktopGroupCompatibility", Namespace = "http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
    public class DesktopGroupCompatibility : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>A machine's image, as SetMachineImageInformation sends it.</summary>
    [DataContract(Name = "MachineImageInformation", Namespace = "http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
    public class MachineImageInformation : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }
}
