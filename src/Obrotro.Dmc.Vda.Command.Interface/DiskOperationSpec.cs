namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>The disk transfer time and queue length of the machine.</summary>
    public class DiskOperationSpec
    {
        public float AverageDiskTransfersPerSecond { get; set; }
        public int DiskQueueLength { get; set; }
    }
}
