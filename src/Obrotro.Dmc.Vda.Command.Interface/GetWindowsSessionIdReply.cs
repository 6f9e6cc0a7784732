namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The Windows session number of a broker session.</summary>
    public class GetWindowsSessionIdReply
    {
        public uint WindowsSessionId { get; set; }
    }
}
