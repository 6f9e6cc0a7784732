using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.ServiceModel;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// The controllers named by a list of DDCs: each DDC's registrar is at the endpoint pattern (format item 0 the
    /// DDC's name, 1 the port; without a pattern, http://DDC:port/), and its SID is the one at the same place in
    /// the list of SIDs, where there is one.
    /// </summary>
    public class VdaRegistryBasedFarm : IFarm
    {
        private const string DefaultEndpointPattern = "http://{0}:{1}/";
        private IList<FarmController> controllers = new List<FarmController>();

        public void Initialize(IList<string> ddcs, int port, IList<string> ddcSids, string endpointPattern,
            bool supportMultipleForestEnvironment, bool supportMultipleForestDDCLookup, bool useCnameLookup,
            bool cnameSuppressOrgFqdnLookup, bool disableDDCWildcardLookup)
        {
            var list = new List<FarmController>();
            for (int i = 0; i < ddcs.Count; i++)
            {
                string sid = ddcSids != null && i < ddcSids.Count ? ddcSids[i] : null;
                list.Add(new FarmController
                {
                    ControllerName = ddcs[i],
                    ControllerSid = string.IsNullOrEmpty(sid) ? null : new SecurityIdentifier(sid),
                    ControllerRegistrarInfo = new List<RegistrarInfo>
                    {
                        new RegistrarInfo
                        {
                            Address = string.Format(CultureInfo.InvariantCulture, string.IsNullOrEmpty(endpointPattern) ? DefaultEndpointPattern : endpointPattern, ddcs[i], port)
                        }
                    }
                });
            }
            controllers = list;
        }

        public IList<FarmController> FindControllers()
        {
            return controllers;
        }

        public ServiceAuthorizationManager ServerAuthorisationManager(UnauthorizedUserHandler unauthorizedUserHandler)
        {
            return new ControllerAuthorizationManager(controllers, unauthorizedUserHandler);
        }
    }
}
