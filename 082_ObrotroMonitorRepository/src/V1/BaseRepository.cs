namespace Obrotro.Monitor.Repository.V1
{
    /// <summary>
    /// The unit of work over this namespace's DatabaseContext.
    /// </summary>
    public class BaseRepository : VShared.BaseRepository<DatabaseContext>
    {
        public BaseRepository(DatabaseContext dbContext) : base(dbContext)
        {
        }
    }
}
