/*
 * Holds a count for one application and session pair, plus a Visited flag callers can set. It
 * declares no data service key.
 */
using System;

namespace Obrotro.Monitor.Repository.V2
{
    public class GroupedApplicationInstance
    {
        public Guid ApplicationId
        {
            get;
            set;
        }

        public Guid SessionKey
        {
            get;
            set;
        }

        public int Count
        {
            get;
            set;
        }

        public bool Visited
        {
            get;
            set;
        }
    }
}
