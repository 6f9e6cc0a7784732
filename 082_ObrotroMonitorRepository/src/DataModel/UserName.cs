namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A user name of the read model.
    /// </summary>
    public class UserName
    {
        public long Id { get; set; }
    }
}
