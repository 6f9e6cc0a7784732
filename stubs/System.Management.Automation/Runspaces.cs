// Stand-in for PowerShell's runspaces and pipelines: a pipeline runs its script through ScriptHost in the runspace it
// was made in; the App-V client cmdlets answer once the runspace has imported the AppvClient module.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Management.Automation
{
    public class AuthorizationManager
    {
        public AuthorizationManager(string shellId)
        {
            ShellId = shellId;
        }

        public string ShellId { get; }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class InitialSessionState
    {
        internal readonly List<string> Modules = new List<string>();

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        public AuthorizationManager AuthorizationManager { get; set; }

        public void ImportPSModule(string[] name)
        {
            Modules.AddRange(name);
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace(InitialSessionState.CreateDefault());
        }

        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace(initialSessionState);
        }

        /// <summary>A runspace with a host of its caller's (081's setup engine); the scripts here talk to no host.</summary>
        public static Runspace CreateRunspace(Host.PSHost host)
        {
            return CreateRunspace();
        }
    }

    public enum RunspaceState { BeforeOpen, Opening, Opened, Closed, Closing, Broken, Disconnecting, Disconnected, Connecting }

    public class Runspace : IDisposable
    {
        private readonly InitialSessionState sessionState;
        internal readonly HashSet<string> LoadedModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Runspace(InitialSessionState sessionState)
        {
            this.sessionState = sessionState;
            SessionStateProxy = new SessionStateProxy(this);
        }

        internal RunspaceState State { get; private set; }

        public SessionStateProxy SessionStateProxy { get; }

        /// <summary>Opens the runspace and imports the modules of its session state.</summary>
        public void Open()
        {
            if (State != RunspaceState.BeforeOpen)
                throw new InvalidRunspaceStateException("The runspace can be opened only once.");
            foreach (var module in sessionState.Modules)
                ScriptHost.ImportModule(this, module);
            State = RunspaceState.Opened;
        }

        public void Close()
        {
            if (State != RunspaceState.Opened)
                throw new InvalidRunspaceStateException("The runspace is not open: " + State);
            State = RunspaceState.Closed;
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        public Pipeline CreatePipeline(string command)
        {
            var pipeline = new Pipeline(this);
            pipeline.Commands.AddScript(command);
            return pipeline;
        }

        public void Dispose()
        {
            State = RunspaceState.Closed;
        }
    }

    public class SessionStateProxy
    {
        private readonly Runspace runspace;

        internal SessionStateProxy(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public void SetVariable(string name, object value)
        {
            // Values are stored but no script reads them, since the tokenizer keeps $name as plain
            // text, while PowerShell makes a variable set here visible to scripts in the runspace.
            runspace.Variables[name] = value;
        }
    }

    public class Command
    {
        public readonly CommandParameterCollection Parameters = new CommandParameterCollection();

        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }

        public bool IsScript { get; }
    }

    public class CommandParameterCollection : List<KeyValuePair<string, object>>
    {
        public void Add(string name, object value)
        {
            Add(new KeyValuePair<string, object>(name, value));
        }
    }

    public class CommandCollection : Collection<Command>
    {
        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true));
        }
    }

    public enum PipelineState { NotStarted, Running, Stopping, Stopped, Completed, Failed, Disconnected }

    public class PipelineStateInfo
    {
        internal PipelineStateInfo(PipelineState state)
        {
            State = state;
        }

        public PipelineState State { get; }
    }

    public class PipelineReader<T>
    {
        private readonly List<T> items = new List<T>();

        internal void Add(T item)
        {
            items.Add(item);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public bool EndOfPipeline
        {
            get { return items.Count == 0; }
        }

        /// <summary>
        /// Returns object rather than T as PowerShell's reader does, and an empty reader throws
        /// ArgumentOutOfRangeException instead of returning AutomationNull.Value.
        /// </summary>
        public object Read()
        {
            T first = items[0];
            items.RemoveAt(0);
            return first;
        }

        public Collection<T> ReadToEnd()
        {
            var all = new Collection<T>(items.ToList());
            items.Clear();
            return all;
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            PipelineStateInfo = new PipelineStateInfo(PipelineState.NotStarted);
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        public PipelineStateInfo PipelineStateInfo { get; private set; }

        public PipelineReader<object> Error { get; } = new PipelineReader<object>();

        /// <summary>Runs the commands; errors that the cmdlets write are read from Error, a script that does not parse throws.</summary>
        public Collection<PSObject> Invoke()
        {
            // The same pipeline may be invoked again here; PowerShell allows one Invoke per
            // pipeline and throws InvalidPipelineStateException on a second.
            if (runspace.State != RunspaceState.Opened)
                throw new InvalidRunspaceStateException("The runspace is not open.");
            var errors = new List<ErrorRecord>();
            try
            {
                var output = ScriptHost.Invoke(runspace, Commands, errors);
                PipelineStateInfo = new PipelineStateInfo(PipelineState.Completed);
                return output;
            }
            catch
            {
                PipelineStateInfo = new PipelineStateInfo(PipelineState.Failed);
                throw;
            }
            finally
            {
                foreach (var error in errors)
                    Error.Add(new PSObject(error));
            }
        }

        public void Dispose()
        {
        }
    }
}
