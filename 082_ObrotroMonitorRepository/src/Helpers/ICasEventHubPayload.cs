/*
 * Internal contract that turns one entity, or a list of entities with an object type, into a
 * single JObject for the event hub, with an optional feature-check argument.
 */
using System.Collections.Generic;
using Obrotro.Monitor.Model;
using Newtonsoft.Json.Linq;

namespace Obrotro.Monitor.Repository.Helpers
{
    internal interface ICasEventHubPayload
    {
        JObject ToEventHubPayload(EntityBase entity, Obrotro.Monitor.InterService.IVirtualSiteFeatureCheck mtFeatureCheck = null);
        JObject ToEventHubPayload(IList<EntityBase> entities, MonitorEventObjectType objectType, Obrotro.Monitor.InterService.IVirtualSiteFeatureCheck mtFeatureCheck = null);
    }
}
