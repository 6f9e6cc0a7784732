// Stand-in for System.Management.Automation.Runspaces.Pipeline (PowerShell 5), its error reader and Runspace.CreatePipeline: the members
// that 081's PowerShellSupport and PoshRuntime call, over the PowerShell class of PowerShellStandard.Library.
namespace System.Management.Automation.Runspaces
{
    using System.Collections.ObjectModel;
    using System.Management.Automation;

    public static class RunspacePipelineExtensions
    {
        public static Pipeline CreatePipeline(this Runspace runspace) => new Pipeline(runspace);

        public static Pipeline CreatePipeline(this Runspace runspace, string command)
        {
            var pipeline = new Pipeline(runspace);
            pipeline.Commands.AddScript(command);
            return pipeline;
        }
    }

    public class Pipeline
    {
        private readonly PowerShell powerShell = PowerShell.Create();

        internal Pipeline(Runspace runspace)
        {
            powerShell.Runspace = runspace;
            Error = new PipelineReader<object>(powerShell);
        }

        public CommandCollection Commands => powerShell.Commands.Commands;

        public PipelineReader<object> Error { get; }

        public Collection<PSObject> Invoke() => powerShell.Invoke();
    }

    /// <summary>
    /// The errors of a pipeline's last Invoke, each as a PSObject, read once.
    /// </summary>
    public class PipelineReader<T>
    {
        private readonly PowerShell powerShell;
        private int next;

        internal PipelineReader(PowerShell powerShell)
        {
            this.powerShell = powerShell;
        }

        public bool EndOfPipeline => next >= powerShell.Streams.Error.Count;

        public object Read() => EndOfPipeline ? null : new PSObject(powerShell.Streams.Error[next++]);
    }
}
