/*
 * Data that can write itself to a repository, returning an int result.
 */
namespace Obrotro.Monitor.Repository
{
    public interface IRepositoryData
    {
        int SendToRepository();
    }
}
