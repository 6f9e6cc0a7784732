namespace Obrotro.Dmc.Vda.Common
{
    using System;

    /// <summary>The access rights asked for when a process is opened (OpenProcess).</summary>
    [Flags]
    public enum ProcessAccessOption : uint
    {
        PROCESS_TERMINATE = 0x0001,
        PROCESS_VM_READ = 0x0010,
        PROCESS_QUERY_INFORMATION = 0x0400,
        PROCESS_QUERY_LIMITED_INFORMATION = 0x1000
    }
}
