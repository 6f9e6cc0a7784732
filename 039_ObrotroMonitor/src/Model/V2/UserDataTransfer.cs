namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    /// The user of a failure summary.
    /// </summary>
    public class UserDataTransfer
    {
        public long? Id { get; set; }

        public string Sid { get; set; }
    }
}
