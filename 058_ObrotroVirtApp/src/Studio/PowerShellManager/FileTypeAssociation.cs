namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>A file type association of an application in a package manifest.</summary>
    public class FileTypeAssociation
    {
        public string Extension { get; set; }

        public string MimeType { get; set; }

        public string Description { get; set; }

        public string Name { get; set; }
    }
}
