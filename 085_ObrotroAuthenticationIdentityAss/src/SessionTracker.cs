using System.Collections.Concurrent;
using System.Security.Principal;

namespace Obrotro.Authentication.IdentityAssertion
{
    /// <summary>
    /// The FAS server and cookie of a user logged on with a virtual smart card, kept by the user's SID for the
    /// in-session pipe service.
    /// </summary>
    public class SessionTracker
    {
        private static readonly ConcurrentDictionary<SecurityIdentifier, SessionTracker> Sessions = new ConcurrentDictionary<SecurityIdentifier, SessionTracker>();

        public string UcsAddress { get; set; }

        public string UcsHandle { get; set; }

        public string UserName { get; set; }

        public static void Store(SecurityIdentifier userSid, SessionTracker sessionTracker)
        {
            Sessions[userSid] = sessionTracker;
        }

        public static void Remove(SecurityIdentifier userSid)
        {
            SessionTracker removed;
            Sessions.TryRemove(userSid, out removed);
        }

        /// <summary>
        /// The user's entry, or null.
        /// </summary>
        public static SessionTracker Find(SecurityIdentifier userSid)
        {
            SessionTracker sessionTracker;
            return userSid != null && Sessions.TryGetValue(userSid, out sessionTracker) ? sessionTracker : null;
        }
    }
}
