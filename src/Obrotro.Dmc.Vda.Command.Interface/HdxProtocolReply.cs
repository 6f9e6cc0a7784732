namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The HDX transport of a session: "UDP", "TCP" or empty when unknown.</summary>
    public class HdxProtocolReply
    {
        public string HdxProtocolValue { get; set; }
    }
}
