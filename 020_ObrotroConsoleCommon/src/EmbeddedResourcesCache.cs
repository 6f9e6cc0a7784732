using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Obrotro.Console.Common.IconConverter;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Each resource is fetched once per enum id for the whole process. Later calls return the same
    /// cached instance.
    /// </summary>
    public static class EmbeddedResourcesCache
    {
        // Default icons are singletons, the underlying icons which are created will be created once
        // thus the converted images will also be singletons.  We cache these images process-wide
        // so they will be created once and not be created again  :)
        private static readonly IDictionary<Enum, EmbeddedResourceInfo> CachedDefaultIcons = 
            new ConcurrentDictionary<Enum, EmbeddedResourceInfo>();

        public static EmbeddedResourceInfo GetEmbeddedResource(Enum embeddedResourceId)
        {
            if (!CachedDefaultIcons.ContainsKey(embeddedResourceId))
            {
                lock (CachedDefaultIcons)
                {
                    // Checked again under the lock because another thread may have added the id
                    // while this one waited. Add throws on a duplicate key.
                    if (!CachedDefaultIcons.ContainsKey(embeddedResourceId))
                    {
                        CachedDefaultIcons.Add(embeddedResourceId, 
                            EmbeddedResources.GetEmbeddedResource(embeddedResourceId));
                    }
                }
            }

            return CachedDefaultIcons[embeddedResourceId];
        }

    }
}
