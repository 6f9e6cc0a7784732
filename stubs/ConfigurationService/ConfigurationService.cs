// Stand-in for the FMA Configuration Service, a controller service that these machines lack. It serves the
// Configuration Service contract of the Inter-Service Manager (IConfigurationServiceApi) over WSHttp without
// security, at the addresses given to it, answering from its data file: the registered service instances,
// the service group, the zones, the edge servers and the trusted service accounts. Beside each address (its
// last segment replaced by "FeatureChecks") it serves the feature checks (IFeatureChecksApi): the features,
// licence and site of its data file, as they stand there.
namespace Obrotro.Stubs.ConfigurationService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Transactions;
    using System.Xml.Linq;

    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.InterServiceManager.SharedTypes;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.InterService.Ccs;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class ConfigurationService : IConfigurationServiceApi, IFeatureChecksApi, IDisposable
    {
        private readonly XElement data;
        private readonly List<ServiceHost> hosts = new List<ServiceHost>();

        /// <summary>Reads the data file (see configuration-service.xml beside this file).</summary>
        public ConfigurationService(string dataFile)
        {
            this.data = XElement.Load(dataFile);
        }

        /// <summary>Serves the Configuration Service contract at each address.</summary>
        public ConfigurationService Listen(params string[] addresses)
        {
            foreach (string address in addresses)
            {
                var host = new ServiceHost(this);
                host.AddServiceEndpoint(typeof(IConfigurationServiceApi), new WSHttpBinding(SecurityMode.None), address);
                host.AddServiceEndpoint(typeof(IFeatureChecksApi), new WSHttpBinding(SecurityMode.None), new Uri(new Uri(address), "FeatureChecks"));
                // Mono opens a WSHttp listener inside a transaction scope that it never ends: the thread's ambient
                // transaction is put back.
                Transaction ambient = Transaction.Current;
                host.Open();
                Transaction.Current = ambient;
                this.hosts.Add(host);
            }

            return this;
        }

        public ServiceInstance[] GetRegisteredServiceConnections(string serviceGroupName, string serviceType, string binding, string interfaceType, int? version)
        {
            return this.data.Elements("Service")
                .Select(s => new ServiceInstance
                {
                    ServiceGroupUid = (Guid?)s.Attribute("groupUid") ?? this.GetServiceGroupUid(),
                    ServiceGroupName = (string)s.Attribute("groupName"),
                    ServiceInstanceUid = (Guid)s.Attribute("uid"),
                    ServiceType = (string)s.Attribute("type"),
                    InterfaceType = (string)s.Attribute("interface"),
                    Version = (int)s.Attribute("version"),
                    Address = (string)s.Attribute("address"),
                    Binding = (string)s.Attribute("binding"),
                    ServiceAccount = (string)s.Attribute("account"),
                    ServiceAccountSid = (string)s.Attribute("accountSid"),
                })
                .Where(s => serviceGroupName == null || s.ServiceGroupName == serviceGroupName)
                .Where(s => serviceType == null || s.ServiceType == serviceType)
                .Where(s => binding == null || s.Binding == binding)
                .Where(s => interfaceType == null || s.InterfaceType == interfaceType)
                .Where(s => version == null || s.Version == version)
                .ToArray();
        }

        public Guid GetServiceGroupUid() => (Guid)this.data.Attribute("serviceGroupUid");

        public string[] GetInterServiceAccountSids() => this.Sids("InterServiceAccount");

        public string[] GetPeerServiceAccountSids() => this.Sids("PeerServiceAccount");

        public Zone[] GetZones()
        {
            return this.data.Elements("Zone").Select(z => new Zone
            {
                Uid = (Guid)z.Attribute("uid"),
                Name = (string)z.Attribute("name"),
                IsPrimary = (bool?)z.Attribute("primary") ?? false,
                ControllerSids = z.Elements("Controller").Select(c => (string)c.Attribute("sid")).ToArray(),
            }).ToArray();
        }

        public EdgeServer[] GetEdgeServers()
        {
            return this.data.Elements("EdgeServer").Select(e => new EdgeServer
            {
                MachineAddress = (string)e.Attribute("address"),
                Uuid = (Guid)e.Attribute("uid"),
                Sid = (string)e.Attribute("sid"),
                ZoneUid = (Guid)e.Attribute("zoneUid"),
            }).ToArray();
        }

        public bool IsFeatureEnabled(string feature) => this.Features().Any(f => (string)f.Attribute("name") == feature && (bool)f.Attribute("enabled"));

        public bool IsFeatureDefined(string feature) => this.Features().Any(f => (string)f.Attribute("name") == feature);

        public string[] GetEnabledFeatures() => this.Features().Where(f => (bool)f.Attribute("enabled")).Select(f => (string)f.Attribute("name")).ToArray();

        public string[] GetDefinedFeatures() => this.Features().Select(f => (string)f.Attribute("name")).ToArray();

        public string[] GetEnabledFeaturesForConfiguration(string productCode, string productEdition, string productVersion, string licensingModel)
        {
            throw new FaultException("Not served by the Configuration Service stand-in");
        }

        public string GetLicenseInfo(out string edition, out string version, out string burninDate, out string licenseModel, out string licenseServerAddress, out int licenseServerPort)
        {
            XElement license = this.data.Element("License") ?? new XElement("License");
            edition = (string)license.Attribute("edition");
            version = (string)license.Attribute("version");
            burninDate = (string)license.Attribute("burninDate");
            licenseModel = (string)license.Attribute("model");
            licenseServerAddress = (string)license.Attribute("server");
            licenseServerPort = (int?)license.Attribute("port") ?? 0;
            return (string)license.Attribute("productCode");
        }

        public string GetSiteInfo(out Guid siteGuid)
        {
            XElement site = this.data.Element("Site");
            siteGuid = (Guid?)site?.Attribute("uid") ?? Guid.Empty;
            return (string)site?.Attribute("name");
        }

        public bool ZoneExists(Guid zoneUid) => this.GetZones().Any(z => z.Uid == zoneUid);

        public void Dispose()
        {
            foreach (ServiceHost host in this.hosts)
            {
                host.Abort();
            }
        }

        private IEnumerable<XElement> Features() => this.data.Elements("Feature");

        private string[] Sids(string name) => this.data.Elements(name).Select(a => (string)a.Attribute("sid")).ToArray();

        /// <summary>ConfigurationService.exe data-file address...: serves until Enter is pressed.</summary>
        public static void Main(string[] args)
        {
            using (new ConfigurationService(args[0]).Listen(args.Skip(1).ToArray()))
            {
                Console.WriteLine("Configuration Service stand-in at {0}; Enter stops it", string.Join(" ", args.Skip(1)));
                Console.ReadLine();
            }
        }
    }
}
