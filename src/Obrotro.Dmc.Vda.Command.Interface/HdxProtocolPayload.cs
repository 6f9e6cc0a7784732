namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The broker session whose HDX transport is asked for.</summary>
    public class HdxProtocolPayload
    {
        public string SessionId { get; set; }
    }
}
