namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The application (its window handle) whose icon is asked for in a broker session.</summary>
    public class GetApplicationIconPayload
    {
        public ulong ApplicationId { get; set; }
        public string SessionId { get; set; }
    }
}
