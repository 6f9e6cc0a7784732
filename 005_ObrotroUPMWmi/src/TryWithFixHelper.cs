/*
 * Runs an action, passing each failure to fixAction before retrying; returns true once the action
 * succeeds, false if the last fix fails, and rethrows when the final attempt fails.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.UPM.Wmi
{
    public static class TryWithFixHelper
    {
        public static Boolean Do(Action action, Func<Exception, Boolean> fixAction, int maxAttempted)
        {
            List<Exception> exceptions = new List<Exception>();

            int nTry = 0;
            Boolean wasFixed = false;

            while (nTry <= maxAttempted)
            {
                try
                {
                    action();
                    wasFixed = true;
                    break;
                }
                catch (Exception ex)
                {
                    // With maxAttempted 2: failures one and two call fixAction; a false second fix
                    // returns false, otherwise a third failure is stored and rethrown.
                    if (nTry++ < maxAttempted)
                    {
                        Cdf.Trace.TraceMsg("Do: calling fixAction after {0} attempts", nTry);
                        wasFixed = fixAction(ex);
                        if (wasFixed || nTry != maxAttempted)
                        {
                            continue;
                        }
                        break;
                    }
                    else
                        exceptions.Add(ex);
                }
            }

            if (exceptions.Count > 0)
                throw exceptions[0];

            return wasFixed;
        }
    }
}
