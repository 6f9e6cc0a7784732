namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The application (its window handle) to close in a broker session.</summary>
    public class EndApplicationPayload
    {
        public ulong ApplicationId { get; set; }
        public string SessionId { get; set; }
    }
}
