/*
 * An instance-based trace module. Each method writes its message unformatted, under the name given
 * at construction and a fixed kind such as Entry, Exit or Error.
 */
namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>A named trace module whose entry, exit and error lines are written under its name.</summary>
    public class TraceModule
    {
        private readonly string name;

        public TraceModule(string name)
        {
            // A null name writes lines as ": message", since concatenation treats null as empty.
            this.name = name;
        }

        public void TraceEntry(string message)
        {
            TraceWriter.Write(name, "Entry", message);
        }

        public void TraceExit(string message)
        {
            TraceWriter.Write(name, "Exit", message);
        }

        public void TraceError(string message)
        {
            TraceWriter.Write(name, "Error", message);
        }

        public void TraceInformation(string message)
        {
            TraceWriter.Write(name, "Information", message);
        }

        public void TraceWarning(string message)
        {
            TraceWriter.Write(name, "Warning", message);
        }
    }
}
