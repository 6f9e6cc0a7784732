namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The result of closing an application: 0 on success.</summary>
    public class EndApplicationReply
    {
        public int ErrorCode { get; set; }
    }
}
