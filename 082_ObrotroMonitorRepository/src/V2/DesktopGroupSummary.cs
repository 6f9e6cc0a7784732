namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// A desktop group with one of its tags and its count of distinct users.
    /// </summary>
    public class DesktopGroupSummary
    {
        public int Value { get; set; }

        public DesktopGroupDataTransfer DesktopGroup { get; set; }

        public TagDataTransfer Tag { get; set; }
    }
}
