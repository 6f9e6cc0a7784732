namespace Obrotro.Console.CommonControls.ErrorHandling
{
    using System;

    /// <summary>
    /// The error dialog's view model; the application registers how an error report is made for an exception.
    /// </summary>
    public class ErrorViewModel
    {
        private static Func<Exception, string> errorReportHelper;

        public ErrorViewModel(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public string ErrorReport => errorReportHelper?.Invoke(Exception);

        public static void RegisterErrorReportHelper(Func<Exception, string> helper)
        {
            errorReportHelper = helper;
        }
    }
}
