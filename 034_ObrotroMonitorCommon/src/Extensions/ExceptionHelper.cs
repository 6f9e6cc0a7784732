using System;
using System.Globalization;

namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// Holds extensions methods for the Exception class (incl. nested InnerException handling).
    /// </summary>
    public static class ExceptionHelper
    {
        /// <summary>
        /// Gets a 'details' string pulling from the nested InnerException items.
        /// </summary>
        /// <param name="exception">The exception to check.</param>
        /// <returns>The 'details' string for an exception.</returns>
        public static string DetailedMessage(
            this Exception exception)
        {
            string message = string.Format(
                CultureInfo.InvariantCulture,
                "Exception of type {0} caught. Message: {1}.",
                exception.GetType().Name,
                exception.Message);

            // Only the innermost exception's message is added. Messages from intermediate inner
            // exceptions are skipped.
            if ((null != exception.InnerException))
            {
                // GetBaseException walks the InnerException chain to the last exception in it.
                message += string.Format(CultureInfo.InvariantCulture, " Internal Error: {0}", exception.GetBaseException().Message);
            }

            return message;
        }
    }
}
