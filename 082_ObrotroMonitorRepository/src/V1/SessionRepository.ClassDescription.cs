using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository.V1
{
    /// <summary>
    /// Provides methods to query for information about sessions
    /// </summary>
    public partial class SessionRepository : BaseRepository
    {
    }
}
