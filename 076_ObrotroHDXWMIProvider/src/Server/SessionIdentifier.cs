// The provider's classes name the session model (and its SessionType) without a using of their namespaces.
global using Obrotro.WMIProvider.Server;
global using Obrotro.Common;

using System;

namespace Obrotro.WMIProvider.Server
{
    /// <summary>
    /// The session an instance belongs to: its number and its key (the GUID the ICA stack gives it).
    /// </summary>
    public class SessionIdentifier
    {
        public SessionIdentifier(uint? id, Guid? key)
        {
            ID = id;
            Key = key;
        }

        public SessionIdentifier(uint? id, string key)
            : this(id, (key == null) ? (Guid?)null : new Guid(key))
        {
        }

        public uint? ID { get; private set; }

        public Guid? Key { get; private set; }
    }
}
