namespace Obrotro.Fma.Sdk.Registry
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    using Obrotro.Fma.Sdk.Utilities;

    /// <summary>
    /// Debugging support. 
    /// </summary>
    [DebuggerStepThrough]
    public static class DebugSupport
    {
        /// <summary>
        /// Wait for debugger attached timeout registry value name. 
        /// </summary>
        public const string WaitForDebuggerAttachedTimeoutSecondsValue = "WaitForDebuggerAttachedTimeoutSeconds";

        /// <summary>
        /// Wait for debugger attached interval registry value name. 
        /// </summary>
        public const string WaitForDebuggerAttachedIntervalMillisecondsValue = "WaitForDebuggerAttachedIntervalMilliseconds";

        /// <summary>
        /// The default polling interval when no setting in the registry. 
        /// </summary>
        public const int DefaultIntervalMilliseconds = 500;

        /// <summary>
        /// Gets or sets a value holding the registry path to use when getting the wait related registry values.
        /// </summary>
        public static string RegistryPath
        {
            get;
            set;
        }

        /// <summary>
        /// waits until a debugger attaches.
        /// Uses the registry path where this waits for the
        /// <see cref="DebugSupport.WaitForDebuggerAttachedTimeoutSecondsValue"/> and
        /// <see cref="DebugSupport.WaitForDebuggerAttachedIntervalMillisecondsValue"/> registry values.
        /// </summary>
        public static void WaitForDebuggerAttached()
        {
            // An already attached debugger skips both the registry read and the wait, so
            // Debugger.Break below is never reached on this path.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                return;
            }

            // A missing RegistryPath opens the LocalMachine hive itself, so the values are then
            // read from the top of the hive.
            using (IRegistryKey localMachineKey = new Win32Registry().LocalMachine)
            using (IRegistryKey key = localMachineKey.OpenSubkey(RegistryPath ?? string.Empty, false))
            {
                if (key == null)
                {
                    return;
                }

                // A missing or non-DWORD value reads as 0, which disables the wait; the key
                // existing is not enough on its own.
                int timeoutSeconds = GetWaitForDebuggerAttachedTimeoutSeconds(key);
                if (timeoutSeconds <= 0)
                {
                    return;
                }

                Log.TraceMsg("Waiting for debugger to attach before starting the Service (will timeout in {0} seconds)", timeoutSeconds);

                var start = DateTime.UtcNow;

                do
                {
                    // The interval is re-read on every pass, so a changed setting takes effect
                    // without a restart.
                    Thread.Sleep(GetWaitForDebuggerAttachedIntervalMilliseconds(key));
                    // Elapsed time is measured against the latest timeout, e.g. timeoutSeconds 30
                    // with a 500 ms interval allows about 60 polls.
                    if ((DateTime.UtcNow - start).TotalSeconds >= timeoutSeconds)
                    {
                        return;
                    }

                    // Re-reading the timeout lets an operator end the wait by setting the value to
                    // 0 while the loop is running.
                    timeoutSeconds = GetWaitForDebuggerAttachedTimeoutSeconds(key);
                    if (timeoutSeconds <= 0)
                    {
                        return;
                    }
                }
                while (!Debugger.IsAttached);
            }

            // Reached only when the loop ends because a debugger attached; every timeout or
            // disable path returns before this.
            Debugger.Break();
        }

        /// <summary>
        /// Gets from the registry the number of seconds to wait for a debugger to attach.
        /// </summary>
        /// <param name="key">the registry key to read from.</param>
        /// <returns>0 if the app shouldn't wait for a debugger, otherwise the number of seconds to wait.</returns>
        private static int GetWaitForDebuggerAttachedTimeoutSeconds(IRegistryKey key)
        {
            // Only an int (a REG_DWORD value) is accepted; any other stored type counts as "don't
            // wait".
            object seconds = key.GetValue(WaitForDebuggerAttachedTimeoutSecondsValue, 0);
            if (!(seconds is int))
            {
                return 0;
            }

            return (int)seconds;
        }

        /// <summary>
        /// Gets from the registry the number of milliseconds to wait between polling if a debugger has attached.
        /// </summary>
        /// <param name="key">the registry key to read from.</param>
        /// <returns>the number of milliseconds to wait between polling, of the default if not set to a valid number in the registry.</returns>
        private static int GetWaitForDebuggerAttachedIntervalMilliseconds(IRegistryKey key)
        {
            // A value stored with any type other than DWORD falls back to the default 500 ms.
            object interval = key.GetValue(WaitForDebuggerAttachedIntervalMillisecondsValue, DefaultIntervalMilliseconds);
            if (!(interval is int))
            {
                return DefaultIntervalMilliseconds;
            }

            return (int)interval;
        }
    }
}
