namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The connection failures of a desktop group.
    /// </summary>
    public class ConnectionFailureCountItemByDesktopGroup
    {
        public DesktopGroupDataTransfer DesktopGroup { get; set; }

        public int ConnectionFailureCount { get; set; }
    }
}
