namespace Obrotro.Dmc.Vda.Command.Interface
{
    using System.Collections.ObjectModel;

    /// <summary>The client-side extensions of a user's last group policy run.</summary>
    public class GPODataReply
    {
        public Collection<GPOData> Policies { get; set; }
        public string UserName { get; set; }
        public GPODataState DataState { get; set; }
    }
}
