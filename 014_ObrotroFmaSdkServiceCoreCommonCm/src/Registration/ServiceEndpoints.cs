/*
 * Builds ServiceInstance records for the endpoints this executable hosts, by reading the WCF
 * services section of its own app.config and keeping only endpoints whose contract matches the
 * full name of a type in the resolved IConstants.WcfEndpoints map. GetEndpointDefinitions turns
 * each configured endpoint into an EndpointDefinition, and UpdateEndpointDefinition copies that
 * contract's string from the map into InterfaceType. GetServiceInstances then rewrites each
 * address to the current computer's qualified host name and derives a version number from the
 * path. It also stamps the machine account, computer SID and service group details onto every
 * record.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel.Configuration;

using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.Logging;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Functional;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.Registration
{
   /// <summary>
   /// Endpoint information.
   /// </summary>
   public static class ServiceEndpoints
   {
      #region Public methods

      /// <summary>
      /// Returns the service instances of the service locally installed on this machine.
      /// </summary>
      /// <param name="serviceGroupName">Name of the service group</param>
      /// <param name="serviceGroupUid">Identifier of the service group</param>
      /// <param name="log">The logger.</param>
      /// <returns>Collection of ServiceInstances.</returns>
      public static ServiceInstance[] GetServiceInstances(string serviceGroupName, Guid serviceGroupUid, IFmaLog log)
      {
         // The log is checked first because every later step traces through it.
         if (log == null) { throw new ArgumentNullException("log", "A valid log instance needs to be specified"); }

         log.TraceEntryExit("ServiceEndpoints.GetServiceInstances entered");

         #region Get information about the hosted service endpoints

         IConstants serviceDescription = TypeResolver<IConstants>.Instance;
         IDictionary<Type, string> endpoints = serviceDescription.WcfEndpoints;
         // Config files name contracts as strings, so the map is re-keyed by type full name; if
         // two types shared a full name, the indexer assignment would keep the last one.
         IDictionary<string, Tuple<Type, string>> contracts = new Dictionary<string, Tuple<Type, string>>();
         endpoints.Keys.Iter(x => contracts[x.FullName] = new Tuple<Type, string>(x, endpoints[x]));

         // Stays the result when the config file does not exist, so callers get an empty array
         // rather than an exception in that case.
         ServiceInstance[] serviceInstances = new ServiceInstance[0];

         // Find my service
         Configuration appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
         string appconfigpath = appConfig.FilePath;
         if (File.Exists(appconfigpath))
         {
            log.TraceMsg("ServiceEndpoints.GetServiceInstances: get endpoints from app.config");

            string mydomainuser = MachineCredentials.Account;
            // Filtering to known contracts before UpdateEndpointDefinition runs is what guarantees
            // its dictionary lookup finds every key.
            List<EndpointDefinition> serviceEndpointDefinitions = GetEndpointDefinitions(appConfig, log)
                                                                     .Where(e => contracts.ContainsKey(e.EndpointContract)).ToList();
            // Unlike a missing config file, a config with no matching endpoints is treated as an
            // error and throws.
            if (serviceEndpointDefinitions.Count == 0)
            {
               throw new ArgumentException("ServiceEndpoints.GetServiceInstances: failed to find any endpoints");
            }

            log.TraceMsg("ServiceEndpoints.GetServiceInstances: retrieved {0} endpoints", serviceEndpointDefinitions.Count);

            serviceEndpointDefinitions.ForEach(e => UpdateEndpointDefinition(e, contracts));

            IActiveDirectory activeDirectory = TypeResolver<IActiveDirectory>.Instance;
            string mysid = activeDirectory.CurrentComputerSid.ToString();
            serviceInstances = new ServiceInstance[serviceEndpointDefinitions.Count];

            // Host name
            string hostname = activeDirectory.CurrentComputerQualifiedHostName;

            log.TraceMsg("ServiceEndpoints.GetServiceInstances: building ServiceInstances from Endpoints");

            // For each endpoint address, make a service instance
            for (int n = 0; n < serviceEndpointDefinitions.Count; ++n)
            {
               // Only the host is replaced; scheme, port and path come from the configured
               // address, and AbsoluteUri normalises the result.
               string address = new UriBuilder(new Uri(serviceEndpointDefinitions[n].EndpointAddress)) { Host = hostname }.Uri.AbsoluteUri;
               // Trailing slashes and spaces are removed so the EndsWith checks and the version
               // parse both see the final path segment.
               address = address.TrimEnd(' ', '/');

               // Deduce the version number from the address
               int serviceVersion;
               if (address.EndsWith(@"/Obrotro/ConfigurationService", StringComparison.OrdinalIgnoreCase) ||
                   address.EndsWith(@"/Obrotro/Orchestration/Api", StringComparison.OrdinalIgnoreCase))
               {
                  // Initially, there was version 1 of the service... but without version indication in endpoints
                  serviceVersion = 1;
               }
               else
               {
                  // In general the endpoint ends with "/v.../" - as in Obrotro/Orchestration/Api/v1
                  int lastSlash = address.LastIndexOf(@"/v", StringComparison.Ordinal);
                  // For a path ending in "/Api/v2", LastIndexOf finds "/v", Substring(index + 2)
                  // yields "2" and the version is 2; with no "/v" the version is 0, and a
                  // non-numeric remainder makes int.Parse throw FormatException.
                  serviceVersion = lastSlash == -1 ? 0 : int.Parse(address.Substring(lastSlash + 2), CultureInfo.InvariantCulture);
               }

               // Account, SID, group and service type are the same for every instance; only
               // address, binding, interface type and version vary per endpoint.
               serviceInstances[n] = new ServiceInstance
               {
                  Address = address,
                  Binding = serviceEndpointDefinitions[n].Binding,
                  InterfaceType = serviceEndpointDefinitions[n].InterfaceType,
                  ServiceAccount = mydomainuser,
                  ServiceAccountSid = mysid,
                  ServiceGroupName = serviceGroupName,
                  ServiceGroupUid = serviceGroupUid,
                  ServiceType = serviceDescription.ServiceType,
                  Version = serviceVersion
               };
            }
         }
         else
         {
            // A missing config file is logged but not thrown, so the empty array from above is
            // returned.
            log.TraceErr("ServiceEndpoints.GetServiceInstances: app.config not found: {0}", appconfigpath);
         }

         #endregion

         log.TraceEntryExit("ServiceEndpoints.GetServiceInstances exit");

         return serviceInstances;
      }

      #endregion

      #region Private helper methods

      private static IList<EndpointDefinition> GetEndpointDefinitions(Configuration appConfig, IFmaLog log)
      {
         log.TraceEntryExit("ServiceEndpoints.GetEndpointDefinitions: entered");

         // A null configuration yields an empty list instead of an exception.
         if (appConfig == null)
         {
            log.TraceErr("ServiceEndpoints.GetEndpointDefinitions: No app config");
            return new List<EndpointDefinition>();
         }

         // A config without a system.serviceModel section group also yields an empty list.
         var sectionGroup = ServiceModelSectionGroup.GetSectionGroup(appConfig);
         if (sectionGroup == null)
         {
            log.TraceErr("ServiceEndpoints.GetEndpointDefinitions: No Services in app config");
            return new List<EndpointDefinition>();
         }

         // Remains the result if the catch below runs, so a malformed file produces zero
         // endpoints.
         IEnumerable<ServiceEndpointElement> serviceEndpoints = new List<ServiceEndpointElement>();

         // App.config is NOT validation against configuration schema.
         // Catch the exceptions to have custom log messages.
         try
         {
            serviceEndpoints = sectionGroup.Services.Services
               .OfType<ServiceElement>().SelectMany(x => x.Endpoints.OfType<ServiceEndpointElement>());
         }
         catch (ConfigurationErrorsException)
         {
            log.TraceErr("ServiceEndpoints.GetEndpointDefinitions: Malformed Configuration file.");
         }

         log.TraceMsg("ServiceEndpoints.GetEndpointDefinitions: located {0} endpoints", serviceEndpoints.Count());

         // The address is kept as Uri.ToString() and re-parsed by GetServiceInstances; a binding
         // named wsHttpBinding in any letter case maps to "wcf_HTTP_kerb", and every other binding
         // maps to an empty string.
         List<EndpointDefinition> result = serviceEndpoints.Select(x =>
         {
            Uri address = x.Address;
            return new EndpointDefinition
            {
               EndpointAddress = address.ToString(),    // Not .AbsoluteUri, unlike in GetServiceInstances
               EndpointContract = x.Contract,
               Binding = x.Binding.Equals("wsHttpBinding", StringComparison.OrdinalIgnoreCase) ? "wcf_HTTP_kerb" : string.Empty,
               BindingConfiguration = x.BindingConfiguration
            };
         }).ToList();

         log.TraceEntryExit("ServiceEndpoints.GetEndpointDefinitions: exit - returning list of {0} endpoints", result.Count);
         return result;
      }

      private static void UpdateEndpointDefinition(EndpointDefinition endpointDefinition, IDictionary<string, Tuple<Type, string>> contracts)
      {
         // Update the endpoint definition.
         string key = endpointDefinition.EndpointContract;
         // Item2 is the endpoint string from WcfEndpoints; the caller's contract filter ensures
         // the key exists, so this indexer does not throw KeyNotFoundException.
         endpointDefinition.InterfaceType = contracts[key].Item2;
      }

      #endregion
   }
}
