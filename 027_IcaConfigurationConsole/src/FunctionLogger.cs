/*
 * Brackets a function in the log. The constructor writes an Enter line at once and Dispose writes
 * the matching Exit line, so a using block marks both ends.
 */
using System;

namespace Obrotro.Ica.Tools.IcaConfiguration.Logging
{
    /// <summary>Writes a function's exit line, with its return value, when disposed.</summary>
    public class FunctionLogger<T> : IDisposable
    {
        private readonly ILogger _logger;
        private readonly string _name;

        public FunctionLogger(ILogger logger, string className, string functionName)
        {
            _logger = logger;
            _name = className + "." + functionName;
            _logger.WriteLine("Enter " + _name);
        }

        public T ReturnValue { get; set; }

        public void Dispose()
        {
            // Only a null ReturnValue leaves the return part off, so a value-type T always prints,
            // e.g. " returns 0" when nothing was set.
            _logger.WriteLine("Exit " + _name + (ReturnValue == null ? string.Empty : " returns " + ReturnValue));
        }
    }
}
