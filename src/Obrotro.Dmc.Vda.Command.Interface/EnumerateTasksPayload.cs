namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The broker session whose applications or processes are listed.</summary>
    public class EnumerateTasksPayload
    {
        public string SessionId { get; set; }
    }
}
