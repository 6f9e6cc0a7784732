namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The controller that brokered a session.
    /// </summary>
    public class Controller
    {
        public long Id { get; set; }

        public string CatalogName { get; set; }
    }
}
