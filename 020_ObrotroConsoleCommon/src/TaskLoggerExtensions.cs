using System;
using System.ComponentModel;
using System.Globalization;
using Obrotro.Console.Common.Services;
using Unity;

namespace Obrotro.Console.Common
{
    public static class TaskLoggerExtensions
    {
        /// <summary>
        /// This method reports an error to the task logger using the exception provided as the source of information
        /// for the error (rather than first converting the exception into a human readable string).
        /// </summary>
        public static void ReportError(this ITaskLogger taskLogger, IUnityContainer container, [Localizable(true)] string message, Exception exception)
        {
            // The caller's message is shown, and the exception only feeds the details text.
            taskLogger.ReportError(message, GetDetailsText(container, exception), false);
        }

        /// <summary>
        /// This method reports an error to the task logger using the exception provided as the source of information
        /// for the error (rather than first converting the exception into a human readable string).
        /// </summary>
        public static void ReportError(this ITaskLogger taskLogger, IUnityContainer container, Exception exception)
        {
            // The message comes from the unwrapped exception, while the details cover the full
            // chain including wrappers.
            taskLogger.ReportError(ExceptionHelper.GetFriendlyExceptionMessage(exception), GetDetailsText(container, exception), false);
        }

        /// <summary>
        /// This method reports a warning to the task logger using the exception provided as the source of information
        /// for the warning (rather than first converting the exception into a human readable string).
        /// </summary>
        public static void ReportWarning(this ITaskLogger taskLogger, IUnityContainer container, [Localizable(true)] string message, Exception exception)
        {
            taskLogger.ReportWarning(message, GetDetailsText(container, exception), false);
        }

        /// <summary>
        /// This method reports a warning to the task logger using the exception provided as the source of information
        /// for the warning (rather than first converting the exception into a human readable string).
        /// </summary>
        public static void ReportWarning(this ITaskLogger taskLogger, IUnityContainer container, Exception exception)
        {
            taskLogger.ReportWarning(ExceptionHelper.GetFriendlyExceptionMessage(exception), GetDetailsText(container, exception), false);
        }

        private static string GetDetailsText(IUnityContainer container, Exception exception )
        {
            string errorId = ErrorIdHelper.ExceptionToErrorId(container, exception);

            // Layout is "Error Id: <id>", a blank line, then the per-level blocks from
            // GetExceptionDetails.
            return string.Format(CultureInfo.InvariantCulture, "Error Id: {0}\n\n{1}", errorId, ExceptionHelper.GetExceptionDetails(exception));
        }
    }
}
