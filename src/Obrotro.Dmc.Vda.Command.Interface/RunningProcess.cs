namespace Obrotro.Dmc.Vda.Command.Interface
{
    /// <summary>A process running in a session, with its private memory and CPU use.</summary>
    public class RunningProcess
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public int SessionId { get; set; }
        public string UserName { get; set; }
        public int MemoryPrivateInKB { get; set; }
        public int CpuUsagePercent { get; set; }
    }
}
