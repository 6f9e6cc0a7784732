// Stand-in for the interfaces of the cloud analytics client library (Obrotro.WorkspaceAnalytics), whose cloud
// service these machines cannot reach: the event hub, blob and config store clients, the payload that goes to the
// event hub and the event configuration that the Monitor's data repository (082) hands in. Only the members that
// 082 calls or implements are here.
namespace Obrotro.WorkspaceAnalytics.CasInterfaces
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;

    using Newtonsoft.Json.Linq;

    /// <summary>Sends payloads to the analytics event hub.</summary>
    public interface ICasEventHubClient
    {
        /// <summary>The HTTP status with which the event hub answered the last send; 0 before the first.</summary>
        int CheckTokenStatus { get; }

        /// <summary>Sends the payloads; a send that fails raises EventSendException.</summary>
        void SendDataToCasEventHub<T>(Collection<IPayloadData<T>> payloadList) where T : class;
    }

    /// <summary>Uploads to a container of the analytics blob store.</summary>
    public interface ICasBlobClient
    {
        string Endpoint { get; }

        string ContainerName { get; }

        void UploadFromStream(Stream stream, string path);
    }

    /// <summary>Reads a tenant's configurations from the analytics config store.</summary>
    public interface IConfigStoreClient
    {
        CasConfig ReadConfig(string tenantId, string configName);
    }

    /// <summary>One configuration of the config store: payload field name to entity property path.</summary>
    public class CasConfig
    {
        public CasConfig(Dictionary<string, string> properties)
        {
            this.Properties = properties;
        }

        public Dictionary<string, string> Properties { get; private set; }
    }

    /// <summary>The event configurations that the caller holds itself: {"properties": {name: {field: path}}}.</summary>
    public interface IEventConfiguration
    {
        JObject GetConfiguration();
    }

    /// <summary>One payload for the event hub, with the times it has failed to be sent.</summary>
    public interface IPayloadData<T>
    {
        string customerId { get; }

        string source { get; }

        string payloadType { get; }

        T payload { get; }

        int retryCount { get; set; }
    }
}
