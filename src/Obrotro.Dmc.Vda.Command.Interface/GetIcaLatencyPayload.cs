namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The user (DOMAIN\\name or name) whose ICA session latency is asked for.</summary>
    public class GetIcaLatencyPayload
    {
        public string UserName { get; set; }
    }
}
