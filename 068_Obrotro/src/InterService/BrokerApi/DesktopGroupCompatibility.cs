namespace Obrotro.InterService.BrokerApi
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The broker's DesktopGroupCompatibility data contract, named by IBrokerAdminQuery; no member of it is read here, so it carries
    /// only what the broker sends (kept as extension data).
    /// </summary>
    [DataContract(Name="DesktopGroupCompatibility", Namespace="http://schemas.datacontract.org/2004/07/Obrotro.Broker.Admin")]
    public class DesktopGroupCompatibility : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }
}
