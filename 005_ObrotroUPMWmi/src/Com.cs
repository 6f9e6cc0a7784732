using System;
using System.Security.Principal;
using System.Threading;
using System.Runtime.InteropServices;
using UpmCom;
using Obrotro.UPM.Wmi;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// A class to encapsulate the COM service to access CUPM
    /// </summary>
    public class Com
    {
        private static volatile IUpmComIdl _upmService = null;
        private static bool bInitialized = false;


        public static void Initialise()
        {
            UpmService = null;
            
            try
            {

                UpmService = new UpmIdlClass();
                UPM_TASK_STATE taskState;
                uint duration;
                // Querying task 0 checks that the server actually answers before Initialized is
                // set. On failure the exception is rethrown and Initialized keeps its previous
                // value.
                UpmService.QueryTaskStatus(0, out taskState, out duration);

                Initialized = true;
                Cdf.Trace.TraceMsg("Initialised UPM COM");
            }

            catch (Exception ex)
            {
                Cdf.Trace.TraceMsg("Failed to initialise UPM COM, exception {0}", ex);
                throw;
            }

        }

        public static Object comLock = new Object();
        /*
         * we do not do much to re-initialise UpmCom
         * that's supposed to be done using FixComServerException
         */
        public static void ReInitialise()
        {
            // Serialises reconnects so concurrent callers cannot create several server instances
            // at once.
            lock (comLock)
            {
                // If the cached connection still answers, return without reconnecting. A failed
                // probe clears Initialized so the loop below runs.
                if (Initialized)
                {
                    UPM_TASK_STATE taskState;
                    uint duration;
                    try
                    {
                        UpmService.QueryTaskStatus(0, out taskState, out duration);
                        return;
                    }
                    catch (System.Exception ex)
                    {
                        Cdf.Trace.TraceMsg("Failed to query task status from UPM COM, exception {0}", ex);
                        Initialized = false;
                    }
                }


                // Up to 5 attempts, sleeping 1 second after each COM or general failure. This can
                // hold comLock for about 5 seconds.
                int i = 0;
                while (i < 5 && !Initialized)
                {
                    try
                    {
                        ++i;
                        Initialise();
                        Cdf.Trace.TraceMsg("Initialized UPM COM on attempt {0} ", i);
                        break;
                    }
                    catch (COMException cex)
                    {
                        Cdf.Trace.TraceMsg("ReInitialise: attempt {0} :threw COM exception:\n{1}, {2}", i, cex.ErrorCode, cex);
                        System.Threading.Thread.Sleep(1000);
                    }
                    catch (System.UnauthorizedAccessException uaex)
                    {
                        Cdf.Trace.TraceMsg("ReInitialise: attempt {0} :Failed to re-initialise UPM COM, exception {1}", i, uaex);
                        break; // don't retry if access denies
                    }
                    catch (System.Exception ex)
                    {
                        Cdf.Trace.TraceMsg("ReInitialise: attempt {0} :Failed to re-initialise UPM COM, exception {1}", i, ex);
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
        }

        /*
         * a centralised handling of wrapper exception so
         * that different object helpers doesn't have to handle this
         * individually
         * if fixed, returns true
         */
        public static bool FixComServerException(System.Exception ex)
        {
            Boolean retVaule = false;

            if (ex is NullReferenceException)
            {
                Cdf.Trace.TraceMsg("Captured Null Reference exception:\n{0}", ex);
                ReInitialise();
                // Returns true only if a reconnect succeeded, so the caller knows a retry is
                // worthwhile.
                retVaule = Initialized;
            }
            else if (ex is COMException)
            {
                Cdf.Trace.TraceMsg("Captured COM exception:\n{0}, {1}", ((COMException)ex).ErrorCode, ex);
                uint errorCode = (uint)((COMException)ex).ErrorCode;
                /*  
                 *  Capturing the COM exceptions thorw by the service when it has crashed
                 *  - RPC Server unavailable when the service has crashed
                 *  - RPC call failed and did not execute
                 */
                if (errorCode == 0x800706ba ||  // RPC_E_RPC_SERVER_UNAVAILABLE
                    errorCode == 0x800706bf)    // RPC_S_CALL_FAILED_DNE
                {
                    ReInitialise();
                    retVaule = Initialized;
                }
            }

            // Any other exception type returns false without attempting a reconnect.
            return retVaule;
        }


        /// <summary>
        /// accesor for IUpmComIdl
        /// </summary>
        public static IUpmComIdl UpmService
        {get{return _upmService;}  private set { _upmService = value; }}

        /// <summary>
        /// accesor for bInitialized
        /// </summary>
        public static bool Initialized
        { get { return bInitialized; } private set { bInitialized = value; } }
    } // Class

} // namespace Obrotro.UPM.Wmi
