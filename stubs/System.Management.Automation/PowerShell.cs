// Stand-in for PowerShell's PowerShell class: commands run through ScriptHost in its runspace, errors go to Streams.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class PSCommand
    {
        internal readonly CommandCollection Commands = new CommandCollection();

        public PSCommand AddCommand(string command)
        {
            Commands.Add(new Command(command, false));
            return this;
        }

        public PSCommand AddScript(string script)
        {
            Commands.AddScript(script);
            return this;
        }

        public PSCommand AddParameter(string parameterName, object value)
        {
            // With no command added, index -1 throws ArgumentOutOfRangeException, where PowerShell
            // throws InvalidOperationException.
            Commands[Commands.Count - 1].Parameters.Add(new KeyValuePair<string, object>(parameterName, value));
            return this;
        }

        public void Clear()
        {
            Commands.Clear();
        }
    }

    public class PSDataCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();

        public int Count
        {
            get { return items.Count; }
        }

        public T this[int index]
        {
            get { return items[index]; }
        }

        public void Add(T item)
        {
            items.Add(item);
        }

        public void Clear()
        {
            items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();

        public void ClearStreams()
        {
            Error.Clear();
        }
    }

    public sealed class PowerShell : IDisposable
    {
        private PowerShell()
        {
            Runspace = RunspaceFactory.CreateRunspace();
            Runspace.Open();
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get; set; }

        public PSCommand Commands { get; set; } = new PSCommand();

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public PowerShell AddCommand(string cmdlet)
        {
            Commands.AddCommand(cmdlet);
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            Commands.AddParameter(parameterName, value);
            return this;
        }

        public PowerShell AddScript(string script)
        {
            Commands.AddScript(script);
            return this;
        }

        /// <summary>
        /// With no commands this returns an empty collection, where PowerShell throws
        /// InvalidOperationException.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            var errors = new List<ErrorRecord>();
            try
            {
                return ScriptHost.Invoke(Runspace, Commands.Commands, errors);
            }
            finally
            {
                errors.ForEach(Streams.Error.Add);
            }
        }

        /// <summary>
        /// Empty here, so the runspace made by Create stays open; PowerShell disposes a runspace it
        /// created itself.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
