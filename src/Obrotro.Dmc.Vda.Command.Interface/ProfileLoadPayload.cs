namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The broker session whose profile folders are measured.</summary>
    public class ProfileLoadPayload
    {
        public string SessionId { get; set; }
    }
}
