namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The process to end.</summary>
    public class EndProcessPayload
    {
        public int ProcessId { get; set; }
    }
}
