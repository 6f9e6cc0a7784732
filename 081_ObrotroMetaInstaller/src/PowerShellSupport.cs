using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Simple helper class for invoking commands 
    /// from PowerShell scripts
    /// </summary>
    public sealed class PowerShellSupport
    {
        /// <summary>
        /// One runspace and host are created on first use and then shared by every call, so
        /// variables and functions a script defines stay visible to later scripts.
        /// </summary>
        static private Runspace runspace;
        static private PowerShellHost host;

        // prevent instantiation of this class
        private PowerShellSupport()
        {
        }

        /// <summary>
        /// Create a runspace if we don't already have one
        /// </summary>
        static private void CreateRunspace()
        {
            // There is no locking, so two threads arriving here together could each create a
            // runspace.
            if (runspace == null)
            {
                host = new PowerShellHost();
                runspace = RunspaceFactory.CreateRunspace(host);
                runspace.Open();
            }
        }

        /// <summary>
        /// Execute the given script with the named parameters and values
        /// as a collection of PowerShell objects
        /// </summary>
        public static Collection<PSObject> ExecuteScript(IEnumerable<string> theScript,
                                                         Dictionary<string, string> scriptParams,
                                                         IEnumerable<string> switchParams)
        {
            // Turn the input string into a single multi-line buffer
            StringBuilder sb = new StringBuilder();
            foreach (string s in theScript)
            {
                // Each line gets a newline so the pieces join into one script.
                sb.Append(s + "\n");
            }

            // Create a runspace for executing the script
            try
            {
                CreateRunspace();
            }
            catch (Exception e)
            {
                string msg = "Problem creating runspace " + e.Message;
                Log.TraceErr("PowerShell: {0}", msg);
                // The failure is logged, then rethrown as a RuntimeException carrying the same
                // message.
                throw new RuntimeException(msg);
            }

            // Create a pipeline based on the existing runspace
            try
            {
                Pipeline pipeline = runspace.CreatePipeline();

                // Create our command and set its parameter(s) 
                Command cmd = new Command(sb.ToString(), true);
                foreach (KeyValuePair<string, string> kv in scriptParams)
                {
                    cmd.Parameters.Add(kv.Key, kv.Value);
                }
                foreach (string s in switchParams)
                {
                    // A switch is passed as the value true, which turns it on.
                    cmd.Parameters.Add(s, true);
                }

                // Finally, add the command to the pipeline and execute it
                pipeline.Commands.Add(cmd);
                return pipeline.Invoke();
            }
            catch (RuntimeException re)
            {
                Log.TraceErr("PowerShell runtime execution error {0}", re.Message);
                // The bare throw rethrows the exception as it was, so callers keep the original
                // stack trace.
                throw;
            }
            catch (Exception e)
            {
                Log.TraceErr("exception {0}", e.Message);
                throw;
            }
        }
    }
}
