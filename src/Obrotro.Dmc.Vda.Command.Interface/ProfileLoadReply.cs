namespace Obrotro.Dmc.Vda.Command.Interface
{
    using System.Collections.ObjectModel;

    /// <summary>The profile folders of a session with their totals.</summary>
    public class ProfileLoadReply
    {
        public Collection<FolderData> Folders { get; set; }
        public uint FilesCount { get; set; }
        public uint LargeFilesCount { get; set; }
        public ulong ProfileSize { get; set; }
        public ProfileDataState DataState { get; set; }
    }
}
