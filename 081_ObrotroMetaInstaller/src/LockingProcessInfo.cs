namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Represents a background process that has a file handle on dependent DLL(s).
    /// </summary>
    public class LockingProcessInfo
    {
        /// <summary>
        /// Plain data holder for one process found holding a checked file; every field is filled
        /// from the lookup result.
        /// </summary>
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public string UserName { get; set; }
    }
}
