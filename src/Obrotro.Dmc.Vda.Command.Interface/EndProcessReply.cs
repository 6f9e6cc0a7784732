namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The result of ending a process.</summary>
    public class EndProcessReply
    {
        public int ErrorCode { get; set; }
    }
}
