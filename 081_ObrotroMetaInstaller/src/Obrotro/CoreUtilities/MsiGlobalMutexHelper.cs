/*
 * Reports whether another Windows Installer run is under way by opening its named global mutex,
 * logging the outcome and returning true whenever the check cannot clear the way.
 */
using System;
using Obrotro.MetaInstaller;
using System.Threading;

namespace Obrotro.CoreUtilities
{
    public static class MsiGlobalMutexHelper
    {
        public static bool IsLocked
        {
            get
            {
                try
                {
                    // Opening only tests that the mutex exists; it is never waited on, and
                    // disposing closes the handle at once.
                    using (Mutex lck = Mutex.OpenExisting("Global\\_MSIExecute"))
                    {
                        Log.TraceErr("Unable to continue as the global mutex for MSI Execution is already locked by another process.");
                        return true;
                    }
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // A missing mutex is the one case reported as unlocked.
                    Log.TraceMsg("The MSI Execution mutex is not currently locked.");
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other failure counts as locked, so callers hold off.
                    Log.TraceErr("An unexpected exception was raised while trying to open MSI execution lock.");
                    Log.TraceException(ex);
                    return true;
                }
            }
        }
    }
}
