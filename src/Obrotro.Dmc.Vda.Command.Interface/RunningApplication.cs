/*
 * A data record for one application window: its title and handle, a status flag, the owning
 * process id and its application type.
 */
namespace Obrotro.Dmc.Vda.Command.Interface
{
    using System;
    using Obrotro.Dmc.Vda.Common;

    /// <summary>An application window running in a session.</summary>
    public class RunningApplication
    {
        public string Title { get; set; }
        public IntPtr WindowHandle { get; set; }
        public bool Status { get; set; }
        public int ProcessId { get; set; }
        public ApplicationType ApplicationType { get; set; }
    }
}
