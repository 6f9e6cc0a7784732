namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The last recorded ICA latency of a session, in milliseconds.</summary>
    public class GetIcaLatencyReply
    {
        public int Latency { get; set; }
    }
}
