namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A change of state of a connected session.
    /// </summary>
    public class SessionStateTransition
    {
        public long Id { get; set; }

        public int ToSessionState { get; set; }
    }
}
