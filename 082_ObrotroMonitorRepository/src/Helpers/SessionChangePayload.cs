using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of a session change seen by a broker poll: the fields of a session start, taken from the session's current connection.
    /// </summary>
    public class SessionChangePayload : SessionStartPayload
    {
    }
}
