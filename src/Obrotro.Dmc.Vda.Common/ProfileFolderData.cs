namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>A folder of the user's profile: its file count, size and large files.</summary>
    [ComVisible(true), Serializable]
    public struct ProfileFolderData
    {
        public string FolderName { get; set; }
        public uint FolderFileCount { get; set; }
        public ulong FolderSize { get; set; }
        public uint LargeFileCount { get; set; }
        public bool IsAccessException { get; set; }
    }
}
