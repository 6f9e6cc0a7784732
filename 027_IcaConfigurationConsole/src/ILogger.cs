using System;

namespace Obrotro.Ica.Tools.IcaConfiguration.Logging
{
    public interface ILogger
    {
        /// <summary>Logs entry now and exit when the result is disposed.</summary>
        IDisposable LogFunction(string className, string functionName);

        /// <summary>As LogFunction; the exit line also shows the ReturnValue set on the result.</summary>
        FunctionLogger<T> LogFunction<T>(string className, string functionName);

        void LogException(Exception exception);

        void LogWarning(string message);

        void WriteLine();

        void WriteLine(string message);
    }
}
