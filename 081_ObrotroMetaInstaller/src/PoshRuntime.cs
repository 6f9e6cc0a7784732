/*
 * Wraps one opened PowerShell runspace so that callers can set variables, run scripts in it and
 * collect non-terminating errors. Each ExecuteScript runs a pipeline synchronously and returns its
 * output. It also appends the pipeline's error records to a list that grows across calls on the
 * same instance, and LogErrors writes them out after a message.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Obrotro.MetaInstaller
{
    class PoshRuntime : IDisposable
    {
        private bool disposed;
        private Runspace _runspace;
        private readonly IList<ErrorRecord> _errors;

        public IList<ErrorRecord> NonTerminatingErrors { get { return _errors; } }

        public PoshRuntime()
        {
            _runspace = RunspaceFactory.CreateRunspace();
            _runspace.Open();
            _errors = new List<ErrorRecord>();
        }

        public void AddVariable(string name, object value)
        {
            _runspace.SessionStateProxy.SetVariable(name, value);
        }

        public IList<PSObject> ExecuteScript(string script)
        {
            var pipeline = _runspace.CreatePipeline(script);
            var output = pipeline.Invoke();

            // This drains the error stream once Invoke has returned. A terminating error throws
            // from Invoke instead and never reaches this loop.
            while (!pipeline.Error.EndOfPipeline)
            {
                var val = pipeline.Error.Read() as PSObject;
                if (val != null)
                {
                    _errors.Add(val.BaseObject as ErrorRecord);
                }
            }

            return output;
        }

        public void LogErrors(string message)
        {
            Log.TraceErr(message);
            foreach (var err in NonTerminatingErrors)
            {
                Log.TraceErr("Powershell execution error: {0}", err);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Only the runspace is released, and the field is cleared so a second Dispose skips
            // it.
            if (disposing && _runspace != null)
            {
                _runspace.Dispose();
                _runspace = null;
            }
        }
    }
}
