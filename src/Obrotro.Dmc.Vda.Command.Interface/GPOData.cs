namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>One client-side extension's run in a group policy run.</summary>
    public class GPOData
    {
        public uint Id { get; set; }
        public string CseName { get; set; }
        public string Description { get; set; }
        public uint ErrorCode { get; set; }
        public uint Time { get; set; }
        public CSEState State { get; set; }
    }
}
