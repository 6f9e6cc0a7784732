namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>One profile folder: its file count and size.</summary>
    public class FolderData
    {
        public string FolderName { get; set; }
        public uint FolderFileCount { get; set; }
        public ulong FolderSize { get; set; }
        public bool IsAccessException { get; set; }
    }
}
