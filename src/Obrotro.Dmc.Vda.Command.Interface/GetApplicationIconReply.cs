namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>An application's icon as PNG bytes, null when there is none.</summary>
    public class GetApplicationIconReply
    {
        public byte[] Icon { get; set; }
    }
}
