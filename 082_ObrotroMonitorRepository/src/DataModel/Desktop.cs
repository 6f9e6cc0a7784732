namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A desktop that a session runs.
    /// </summary>
    public class Desktop
    {
        public long Id { get; set; }

        public string FullName { get; set; }
    }
}
