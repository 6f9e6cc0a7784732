using System;
using System.ServiceModel.Dispatcher;

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    /// <summary>
    /// Handles an unhandled exception in a Wcf call.
    /// </summary>
    public class UnhandledWcfExceptionHandler : ExceptionHandler
    {
        public override bool HandleException(Exception exception)
        {
            Log.TraceErr("*** An unhandled exception in WCF has been caught ***: {0}", exception);
            // Returning true marks the exception as handled, so WCF does not abort the service
            // host.
            return true;
        }
    }
}
