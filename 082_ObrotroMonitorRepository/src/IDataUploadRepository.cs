/*
 * Repository that accepts upload payloads and can look up unresolved objects for polling.
 */
using Obrotro.Monitor.Repository.VShared;

namespace Obrotro.Monitor.Repository
{
    public interface IDataUploadRepository : IRepository
    {
        int UploadData(IRepositoryData payloadData);
        void LookupUnresolvedObjectsForPoll();
    }
}
