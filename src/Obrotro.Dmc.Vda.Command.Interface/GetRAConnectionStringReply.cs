namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The Remote Assistance connection string (ticket) of a session.</summary>
    public class GetRAConnectionStringReply
    {
        public string RAConnectionString { get; set; }
    }
}
