namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The user whose last group policy run is asked for.</summary>
    public class GPODataPayload
    {
        public string UserName { get; set; }
    }
}
